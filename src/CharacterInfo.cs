/*
 * Keeps the roster of character records that the game reads for names, voice sounds, icon offsets
 * and tint colors, through a single instance exposed as Instance. Awake fills the roster from the
 * character CSV. Start then swaps in the session store's list when that list is non-empty, and
 * only after that attaches icon rows from the icon CSV to whichever list is in use. Each roster
 * change ends in PublishCurrentCharacterData, which hands the same list object to
 * CurrentSessionStore: a CSV load, LoadData or a color setter. Sprite-name lookups ignore case,
 * and voice lookups strip spaces before comparing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;

namespace NovelGame
{
    public class CharacterInfo : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance whose Awake runs; a later instance destroys its own GameObject
        /// and leaves this value unchanged.
        /// </summary>
        public static CharacterInfo Instance { get; private set; }

        [SerializeField]
        private GameManager _gameManager;

        /// <summary>
        /// One character's record: identity and text columns from the CSV, plus the current
        /// presentation values that travel with the list into the session store: outfit,
        /// expression, position, layer, scale and color.
        /// </summary>
        [Serializable]
        public class CharacterData
        {
            public string SpriteName;
            public string DisplayName;
            public string FullName;
            public string HiraganaName;
            public string VoiceSE;

            public string Description;           // キャラクター紹介
            public string DetailedDescription;   // 詳細解説

            /// <summary>
            /// Filled by LoadIconDataFromCSV; the CSV loader starts it as an empty list, and the
            /// icon loader clears or creates it before adding rows.
            /// </summary>
            public List<CharacterIconData> characterIconData;

            // HeroineManager の現在値に対応する永続フィールド
            public string CurrentOutfit;
            public string CurrentExpression;
            public int CurrentX;
            public int CurrentY;
            public int CurrentLayer;
            public int CurrentScale;

            /// <summary>
            /// カラーコード。"white" は色名、"#RRGGBB" または "#RRGGBBAA" は16進数。
            /// 例: "white", "#FF0000FF"
            /// </summary>
            public string CurrentColorCode;

            public bool IsFileCharacterDefinition;
            public int FileCharacterOrder;
            public int FileCharacterUpdateNumber;
            public string FileCharacterNarrator;
            public string FileCharacterVariableName;

            public bool LockColor; //指定したキャラの色をしばらく変えたくないときはtrueにする。
            public bool Visibled;  //指定したキャラの表示をしばらく変えたくないときはtrueにする。

            /// <summary>
            /// Only the color code is null-guarded, falling back to "white"; the other strings are
            /// stored as passed. HiraganaName, VoiceSE, the two descriptions and the icon list are
            /// left unset here, so callers assign them afterwards.
            /// </summary>
            public CharacterData(
               string spriteName,
               string displayName,
               string fullName,
               string colorCode = "white",
               bool lockColor = false,
               string currentOutfit = "default",
               string currentExpression = "default",
               int currentX = 0,
               int currentY = 0,
               int currentLayer = 0,
               int currentScale = 100,
               bool visibled=true)
            {
                SpriteName = spriteName;
                DisplayName = displayName;
                FullName = fullName;
                CurrentColorCode = colorCode ?? "white";
                LockColor = lockColor;
                Visibled = visibled;

                CurrentOutfit = currentOutfit;
                CurrentExpression = currentExpression;
                CurrentX = currentX;
                CurrentY = currentY;
                CurrentLayer = currentLayer;
                CurrentScale = currentScale;
            }

            /// <summary>
            /// カラーコードから色を取得（ImageInfoと同じ処理）
            /// </summary>
            public Color GetColor()
            {
                // The accepted formats are whatever ImageInfo.ParseColorCode accepts, and the code
                // string is parsed again on every call.
                return ImageInfo.ParseColorCode(CurrentColorCode);
            }

            /// <summary>
            /// カラーコードを設定
            /// </summary>
            public void SetColorCode(string colorCode)
            {
                CurrentColorCode = colorCode ?? "white";
            }

            /// <summary>
            /// 現在の色を取得（GetColorのエイリアス）
            /// </summary>
            public Color GetCurrentColor()
            {
                return GetColor();
            }

            /// <summary>
            /// 色名かどうかを判定
            /// </summary>
            public bool IsNamedColor()
            {
                // Any non-empty code without a leading '#' counts as a name, whether or not
                // ImageInfo recognises it; null or empty returns false.
                return !string.IsNullOrEmpty(CurrentColorCode) && !CurrentColorCode.StartsWith("#");
            }

            /// <summary>
            /// 透明度があるかどうかを判定
            /// </summary>
            public bool HasTransparency()
            {
                // True when the parsed alpha is below 1, so any code that parses to a partly
                // transparent color qualifies.
                return GetColor().a < 1f;
            }
        }

        /// <summary>
        /// Awake clears and refills this list from the CSV when one is assigned, and Start or
        /// LoadData may replace the list object entirely.
        /// </summary>
        [Header("Info")]
        [SerializeField]
        private List<CharacterData> _characterDatabase = new List<CharacterData>();

        [Header("Info")]
        [SerializeField]
        private TextAsset _characterDatabaseCsv;
        [SerializeField]
        private TextAsset _characterIconDataCsv;

        /// <summary>
        /// Finds a GameManager in the scene on first use when none was assigned, and caches it; it
        /// still returns null when the scene has none.
        /// </summary>
        private GameManager GameManagerRef
        {
            get
            {
                if (_gameManager == null)
                {
                    _gameManager = FindFirstObjectByType<GameManager>();
                }
                return _gameManager;
            }
        }

        /// <summary>
        /// Only the first instance loads the CSV. Loading here means the roster already exists when
        /// this component's Start asks the session store for saved state.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                LoadCharacterDataFromCSV();
                return;
            }
            else if (Instance != this)
            {
                Debug.LogWarning("CharacterInfo duplicate instance detected. Destroying the newer instance.");
                Destroy(gameObject);
                return;
            }
        }

        private void Start()
        {
            // A non-empty stored list replaces the CSV roster outright rather than merging with
            // it, while a null or empty one keeps the CSV rows. Icons are loaded after this choice
            // so they attach to the list actually kept.
            CurrentSessionStore.CharacterStateRequest request =
                CurrentSessionStore.Instance.CreateCharacterStateRequest();
            if (request.CharacterData != null && request.CharacterData.Count > 0)
            {
                _characterDatabase = request.CharacterData;
            }
            else
            {
                Debug.LogWarning("CharacterInfo: CSS character data was empty. CSV defaults will be used.");
            }
            LoadIconDataFromCSV();
        }
        /// <summary>
        /// Splits on any line ending and drops blank lines, then skips row 0 as a header. Each row
        /// is split on plain commas, so a field cannot contain a comma. A row needs at least six
        /// fields and a non-blank first field, and a row whose third field parses as a whole number
        /// is skipped. Example: "abc,A,Full A,kana,intro,detail" gives a record with an empty
        /// VoiceSE, and adding ",se_a" as a seventh field sets VoiceSE to "se_a".
        /// </summary>
        private void LoadCharacterDataFromCSV()
        {
            if (_characterDatabaseCsv == null)
            {
                Debug.LogWarning("CharacterInfo character CSV is not assigned.");
                return;
            }

            // Clears the serialized list in place, so the CSV fully replaces any entries set in
            // the Inspector.
            _characterDatabase.Clear();
            string[] lines = _characterDatabaseCsv.text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] values = line.Split(',');

                if (values.Length >= 6)
                {
                    if (!string.IsNullOrEmpty(values[0].Trim()))
                    {
                        if (!int.TryParse(values[2].Trim(), out int _))
                        {
                            string spriteName = values[0].Trim();
                            string displayName = values[1].Trim();
                            string fullName = values[2].Trim();
                            string hiraganaName = values[3].Trim();
                            string description = values[4].Trim();
                            string detailedDescription = values[5].Trim();
                            string voiceSE = values.Length > 6 ? values[6].Trim() : string.Empty;

                            CharacterData characterData = new CharacterData(
                                spriteName,
                                displayName,
                                fullName,
                                "white",
                                false,
                                "default",
                                "default",
                                0,
                                0,
                                0,
                                100,
                                true);

                            characterData.HiraganaName = hiraganaName;
                            // A literal backslash-n in the CSV becomes a real newline, since a
                            // physical line break would end the row.
                            characterData.Description = description.Replace("\\n", "\n");
                            characterData.DetailedDescription = detailedDescription.Replace("\\n", "\n");
                            characterData.VoiceSE = voiceSE;
                            // Starts empty so the icon loader can add to it without a null check.
                            characterData.characterIconData = new List<CharacterIconData>();

                            _characterDatabase.Add(characterData);
                        }
                    }
                }
            }

            Debug.Log($"CharacterInfo loaded {_characterDatabase.Count} character rows from '{_characterDatabaseCsv.name}'.");
            PublishCurrentCharacterData();

        }

            /// <summary>
            /// Resets every character's icon list first, so a second call does not duplicate rows.
            /// Each row holds a sprite name, an icon type, x and y. The type must name an IconType
            /// member (case ignored) and x and y must parse as floats. A row that is short, names
            /// an unknown sprite, has an unknown type or a non-numeric coordinate is logged and
            /// skipped, without affecting the other rows.
            /// </summary>
            private void LoadIconDataFromCSV()
        {
            if (_characterIconDataCsv == null)
            {
                Debug.LogWarning("CharacterInfo icon CSV is not assigned. Icon data load will be skipped.");
                return;
            }

            foreach (var character in _characterDatabase)
            {
                if (character.characterIconData != null)
                {
                    character.characterIconData.Clear();
                }
                else
                {
                    character.characterIconData = new List<CharacterIconData>();
                }
            }

            string[] lines = _characterIconDataCsv.text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(',');
                if (values.Length < 4) { Debug.LogWarning($"Message."); continue; }

                string spriteName = values[0].Trim();
                string type = values[1].Trim();
                string xStr = values[2].Trim();
                string yStr = values[3].Trim();

                // The lookup ignores case, so "ABC" in the icon CSV attaches to a character row
                // whose sprite name is "abc".
                var character = GetCharacterBySpriteName(spriteName);
                if (character == null) { Debug.LogWarning($"Message."); continue; }

                CharacterIconData iconData = new CharacterIconData();

                try
                {
                    iconData.iconType = (IconType)Enum.Parse(
                        typeof(IconType), type, true
                    );
                }
                catch (ArgumentException)
                {
                    Debug.LogWarning($"Message.");
                    continue;
                }
                if (!float.TryParse(xStr, out float x)) { Debug.LogWarning($"Message."); continue; }
                if (!float.TryParse(yStr, out float y)) { Debug.LogWarning($"Message."); continue; }
                iconData.iconPosition = new Vector2(x, y);

                character.characterIconData.Add(iconData);
            }

            Debug.Log($"CharacterInfo loaded icon rows from '{_characterIconDataCsv.name}'.");
            PublishCurrentCharacterData();
        }

        /// <summary>
        /// スプライト名から立ち絵の位置を取得
        /// </summary>
        public Vector2 GetCharacterIconPosition(IconType iconType, string characterName)
        {
            // Matches the first character whose sprite name starts with the lowercased argument,
            // so "Abc" finds sprite "abc" and also "abc_2". A sprite name with capitals in that
            // leading part never matches. When a matching character has no icon of the requested
            // type, the search moves on to later characters.
            var allCharacters = GetAllCharacters();
            foreach (CharacterData data in allCharacters)
            {
                if (data.SpriteName.StartsWith(characterName.ToLower()))
                {
                    foreach (CharacterIconData icon in data.characterIconData)
                    {
                        if (icon.iconType == iconType)
                        {
                            float defaultIconPositionY = 100.0f;
                            float defaultIconPositionX = -50.0f;
                            // X gets -50 and Y gets +100. An icon at (10, 20) returns (-40, 120). A
                            // miss returns Vector2.zero.
                            return new Vector2(icon.iconPosition.x + defaultIconPositionX
                                , icon.iconPosition.y + defaultIconPositionY);
                        }
                    }
                }                
            }

            return Vector2.zero;
        }
        /// <summary>
        /// スプライト名からキャラクター情報を取得
        /// </summary>
        public CharacterData GetCharacterBySpriteName(string spriteName)
        {
            // Linear scan with an ordinal case-insensitive comparison; returns the first exact
            // match, or null. The icon loader and SetCharacterColor both depend on it.
            var allCharacters = GetAllCharacters();
            foreach (CharacterData data in allCharacters)
            {
                if (data.SpriteName.Equals(spriteName, StringComparison.OrdinalIgnoreCase))
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Strips half- and full-width spaces from the speaker and from each record's names before
        /// comparing. Display and full names must match exactly, and sprite names match ignoring
        /// case. The first matching record's trimmed VoiceSE is returned, or the session default
        /// when that field is blank; no match or an empty speaker also gives the default.
        /// </summary>
        public string GetVoiceSEForSpeaker(string speakerName)
        {
            string normalizedSpeakerName = NormalizeVoiceSpeakerName(speakerName);
            // "不知火" is rewritten to "怜" before matching, so that speaker resolves to whichever
            // record carries the name "怜".
            if (string.Equals(normalizedSpeakerName, "不知火", StringComparison.Ordinal))
            {
                normalizedSpeakerName = "怜";
            }

            if (string.IsNullOrEmpty(normalizedSpeakerName))
            {
                return CurrentSessionStore.Instance.DefaultTalkSE;
            }

            var allCharacters = GetAllCharacters();
            foreach (CharacterData data in allCharacters)
            {
                // The list can come from the session store or LoadData, so null entries are
                // skipped rather than dereferenced.
                if (data == null)
                {
                    continue;
                }

                string displayName = NormalizeVoiceSpeakerName(data.DisplayName);
                string fullName = NormalizeVoiceSpeakerName(data.FullName);
                string spriteName = NormalizeVoiceSpeakerName(data.SpriteName);

                if ((!string.IsNullOrEmpty(displayName) && string.Equals(displayName, normalizedSpeakerName, StringComparison.Ordinal))
                    || (!string.IsNullOrEmpty(fullName) && string.Equals(fullName, normalizedSpeakerName, StringComparison.Ordinal))
                    || (!string.IsNullOrEmpty(spriteName) && string.Equals(spriteName, normalizedSpeakerName, StringComparison.OrdinalIgnoreCase)))
                {
                    return string.IsNullOrWhiteSpace(data.VoiceSE) ? CurrentSessionStore.Instance.DefaultTalkSE : data.VoiceSE.Trim();
                }
            }

            return CurrentSessionStore.Instance.DefaultTalkSE;
        }

        private static string NormalizeVoiceSpeakerName(string speakerName)
        {
            return (speakerName ?? string.Empty)
                .Trim()
                .Replace(" ", string.Empty)
                .Replace("　", string.Empty);
        }

        /// <summary>
        /// 全キャラクター情報を取得
        /// </summary>
        public List<CharacterData> GetAllCharacters()
        {
            // Returns the live list, not a copy, so a caller that edits it changes the roster
            // without publishing.
            return _characterDatabase;
        }

        /// <summary>
        /// Keeps the caller's list by reference.
        /// </summary>
        public void LoadData(List<CharacterData> CharactersData)
        {
            // Publishes immediately, so the caller's list object is the one passed on to the
            // session store.
            _characterDatabase = CharactersData;
            PublishCurrentCharacterData();
        }

        /// <summary>
        /// A null request is ignored. Otherwise its list is adopted even when null or empty, unlike
        /// Start, which keeps the CSV rows in that case.
        /// </summary>
        public void LoadData(CurrentSessionStore.CharacterStateRequest request)
        {
            if (request == null)
            {
                return;
            }

            LoadData(request.CharacterData);
        }

        /// <summary>
        /// SpriteRendererにキャラクターの色を適用（透明度を含む）
        /// </summary>
        public void ApplyCharacterColor(SpriteRenderer renderer, CharacterData character)
        {
            // The color is parsed from the record's code on each call, alpha included.
            renderer.color = character.GetColor();
        }


        /// <summary>
        /// すべてのキャラクターにカラーコードを適用
        /// </summary>
        public void SetAllCharactersColor(string colorCode)
        {
            // Every record is overwritten; LockColor is not consulted in this method. The list is
            // published once, after the loop.
            foreach (CharacterData character in _characterDatabase)
            {
                character.SetColorCode(colorCode);
            }
            PublishCurrentCharacterData();
        }

        /// <summary>
        /// 指定したスプライト名のキャラクターのカラーコードを変更
        /// </summary>
        public void SetCharacterColor(string spriteName, string colorCode)
        {
            // Publishes only when the sprite name is found; an unknown name changes nothing and
            // logs a warning.
            CharacterData character = GetCharacterBySpriteName(spriteName);
            if (character != null)
            {
                character.SetColorCode(colorCode);
                PublishCurrentCharacterData();
            }
            else
            {
                Debug.LogWarning($"Character with SpriteName '{spriteName}' not found.");
            }
        }

        private void PublishCurrentCharacterData()
        {
            // Before the GameManager reports full loading, or when none exists, a non-empty list
            // already in the store is left alone. This keeps the CSV defaults loaded at startup
            // from overwriting restored state. Once loading is complete, or when the store is
            // empty, the current list is always sent.
            if (GameManagerRef == null || !GameManagerRef.IsFullyLoaded)
            {
                if (CurrentSessionStore.Instance.CharacterData != null
                    && CurrentSessionStore.Instance.CharacterData.Count > 0)
                {
                    return;
                }
            }

            CurrentSessionStore.Instance.ApplyCharacterState(
                new CurrentSessionStore.CharacterState
                {
                    CharacterData = _characterDatabase
                });
        }

        // カラーコード用のヘルパーメソッド

        /// <summary>
        /// 有効なカラーコード形式かどうかをチェック
        /// </summary>
        public static bool IsValidColorCode(string colorCode)
        {
            if (string.IsNullOrEmpty(colorCode))
                return false;
    

            // A name passes when ImageInfo turns it into a color other than white; a name that
            // comes out white passes only when it is spelled "white" in any case.
            if (!colorCode.StartsWith("#"))
            {
                // 色名の場合
                return ImageInfo.ParseNamedColor(colorCode) != Color.white || colorCode.ToLower() == "white";
            }

            // 16進数の場合
            string hex = colorCode.Substring(1);
            // Needs exactly 6 or 8 hex digits after '#': "#FF0000" and "#FF0000FF" pass, while
            // "#FFF" and "#GG0000" fail.
            return (hex.Length == 6 || hex.Length == 8) && System.Text.RegularExpressions.Regex.IsMatch(hex, @"^[0-9A-Fa-f]+$");
        }


        /// <summary>
        /// デバッグ用: すべてのキャラクターの現在カラー情報をログ出力
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void DebugLogAllCharacterColors()
        {
            // The Conditional attribute removes calls to this method from builds without
            // UNITY_EDITOR defined. Each record's color is parsed once for the printout and again
            // inside HasTransparency.
            Debug.Log("=== All Character Colors ===");
            foreach (CharacterData character in _characterDatabase)
            {
                Color color = character.GetColor();
                Debug.Log($"{character.DisplayName} ({character.SpriteName}): " +
                         $"ColorCode='{character.CurrentColorCode}', " +
                         $"Color=({color.r:F2}, {color.g:F2}, {color.b:F2}, {color.a:F2}), " +
                         $"IsNamed={character.IsNamedColor()}, " +
                         $"HasTransparency={character.HasTransparency()}");
            }
            Debug.Log("=== End Character Colors ===");
        }
    }
}
