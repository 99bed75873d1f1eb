/*
 * Turns image-related script commands into calls on a shared ImagePresentationService, plus two
 * commands that switch a distortion effect directly on scene objects. TryHandle dispatches on the
 * normalized command name. Each image path first finds a target slot through ResolveSlotId, which
 * checks an explicit parent, then the fixed slot list, then aliases remembered from earlier
 * putimage or charaimage commands, and finally a per-command default. Placement settings are
 * "key=value" words joined with semicolons and read by ReadSettingOrDefault. The alias map lives
 * in this handler instance, so express or moveimage finds a slot by alias only if an earlier image
 * command on the same handler recorded it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NovelGame.CommandSystem;
using DebugTrace = NovelGame.DebugSystem.ModernDebugTrace;
using WindowSystem = NovelGame.WindowSystem;
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    internal sealed class ImagePresentationCommandHandler : IPresentationCommandHandler
    {
        private readonly ImagePresentationService _imagePresentationService;
        /// <summary>
        /// Case-insensitive map from a script alias to the slot it was last placed in. Only
        /// RememberAlias writes it and nothing prunes it, so removeimage leaves the alias pointing
        /// at its old slot.
        /// </summary>
        private readonly Dictionary<string, string> _slotIdByAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Slot names that IsKnownSlotId accepts directly, compared ignoring case; any other name
        /// must go through the alias map or fall back to a default.
        /// </summary>
        private static readonly string[] _knownSlotIds =
        {
            "background",
            "backevent",
            "chara",
            "event",
            "frontevent",
            "colorfilter",
            "screenfade"
        };

        /// <summary>
        /// Names the coordinator registers for this handler; each one also needs a case in
        /// TryHandle, because TryHandle returns false for any name it does not switch on.
        /// </summary>
        private static readonly string[] _supportedCommandNames =
        {
            "putimage",
            "charaimage",
            "express",
            "outfit",
            "puticon",
            "changecolor",
            "setlockcolor",
            "setallcharacolor",
            "removeimage",
            "moveimage",
            "distlayer",
            "stopdistlayer"
        };

        public ImagePresentationCommandHandler(ImagePresentationService imagePresentationService)
        {
            _imagePresentationService = imagePresentationService;
        }

        public IReadOnlyCollection<string> SupportedCommandNames
        {
            get { return _supportedCommandNames; }
        }

        /// <summary>
        /// Returns true for every listed command even when the service later rejects the request,
        /// for example ApplyVariant on an empty slot, so true means the command was dispatched, not
        /// that it was applied.
        /// </summary>
        public bool TryHandle(ScriptCommandRequest request)
        {
            DebugTrace.Log("Presentation", $"image command received. command={request.NormalizedCommandName}, words={request.JoinWords(0, " | ")}");

            switch (request.NormalizedCommandName)
            {
                case "putimage":
                case "charaimage":
                    ApplyImageRequest(request);
                    return true;

                case "express":
                case "outfit":
                case "puticon":
                case "changecolor":
                case "setlockcolor":
                case "setallcharacolor":
                    ApplyVariantRequest(request);
                    return true;

                case "removeimage":
                    // Word 1 names the slot or alias; a name that resolves to nothing else removes
                    // the "event" slot.
                    _imagePresentationService.Remove(ResolveSlotId(request.GetWordOrEmpty(1), string.Empty, "event"));
                    return true;

                case "moveimage":
                    ApplyMoveImageRequest(request);
                    return true;

                case "distlayer":
                    ApplyDistLayerRequest(request);
                    return true;

                case "stopdistlayer":
                    ApplyStopDistLayerRequest(request);
                    return true;

                default:
                    return false;
            }
        }

        private void ApplyImageRequest(ScriptCommandRequest request)
        {
            string alias = request.GetWordOrEmpty(1);
            string slotId = alias;
            string assetId = request.GetWordOrEmpty(2);
            // The settings string starts at word 1, so a first word like "name=hero" is read both
            // as the alias and as a setting.
            string settings = request.JoinWords(1, ";");

            if (request.NormalizedCommandName == "putimage")
            {
                // For putimage a name= setting replaces word 1 as the alias, and a parent= setting
                // that names a known slot wins over the alias; an unrecognised alias lands in
                // "event". Example: "putimage, bg01, parent=background, sprite=forest" resolves to
                // slot "background" with asset "forest".
                alias = ReadSettingOrDefault(settings, "name", alias);
                string parentSlotId = ReadSettingOrDefault(settings, "parent", string.Empty);
                slotId = ResolveSlotId(alias, parentSlotId, "event");
                assetId = ReadSettingOrDefault(settings, "sprite", assetId);
            }
            else if (request.NormalizedCommandName == "charaimage")
            {
                // charaimage always targets the single "chara" slot. If word 2 is missing or is
                // itself a setting, the alias doubles as the asset, so "charaimage, hero, x=40"
                // shows asset "hero".
                slotId = "chara";
                assetId = string.IsNullOrEmpty(assetId) || assetId.Contains("=") ? alias : assetId;
            }

            // The command name is stored as the variant; express, outfit and the other variant
            // commands later replace it wholesale.
            string variantId = request.NormalizedCommandName;
            // Only an explicit visibled=false, in any case, hides the image; a missing or
            // different value shows it.
            bool isVisible = !string.Equals(
                ReadSettingOrDefault(settings, "visibled", "true"),
                "false",
                StringComparison.OrdinalIgnoreCase);
            // A missing or unparsable coordinate becomes 0 on that axis.
            var position = new Vector3(
                ReadFloatSetting(settings, "x", 0f),
                ReadFloatSetting(settings, "y", 0f),
                ReadFloatSetting(settings, "z", 0f));
            float scalePercent = ReadFloatSetting(settings, "scale", 100f);
            // scale is a percentage: scale=50 gives 0.5, no setting gives 100 and so 1, and
            // scale=0 is treated as 1 rather than collapsing the image; the z scale stays 1.
            float scale = Mathf.Approximately(scalePercent, 0f) ? 1f : scalePercent / 100f;
            var localScale = new Vector3(scale, scale, 1f);

            // Recorded so that later variant, move and remove commands can find this slot by the
            // same alias.
            RememberAlias(alias, slotId);
            DebugTrace.Log("Presentation", $"apply image request. command={request.NormalizedCommandName}, alias={alias}, slot={slotId}, asset={assetId}, visible={isVisible}, pos={position}, scale={localScale}");
            // Alpha is always 1 here. Each putimage or charaimage replaces the whole entry for the
            // slot, so any earlier variant or position is dropped.
            _imagePresentationService.Apply(new ImagePresentationRequest(
                slotId,
                assetId,
                variantId,
                position,
                localScale,
                1f,
                isVisible));
        }

        private void ApplyVariantRequest(ScriptCommandRequest request)
        {
            // An alias that is not known and was never recorded defaults to "chara", so an
            // expression command for an unplaced name changes the character slot.
            string slotId = ResolveSlotId(request.GetWordOrEmpty(1), string.Empty, "chara");
            if (string.IsNullOrEmpty(slotId))
            {
                DebugTrace.Warning("Presentation", $"variant request skipped because slot could not be resolved. command={request.NormalizedCommandName}");
                return;
            }

            DebugTrace.Log("Presentation", $"apply variant request. command={request.NormalizedCommandName}, slot={slotId}, value={request.JoinWords(2, "|")}");
            // The variant string is the command name, a colon, and words 2 onward joined with "|":
            // "outfit, hero, coat, red" becomes "outfit:coat|red" on hero's slot. The service
            // keeps the asset, position and scale.
            _imagePresentationService.ApplyVariant(slotId, request.NormalizedCommandName + ":" + request.JoinWords(2, "|"));
        }

        private void ApplyMoveImageRequest(ScriptCommandRequest request)
        {
            string slotId = ResolveSlotId(request.GetWordOrEmpty(1), string.Empty, "event");
            // A missing or non-numeric coordinate resets that axis to 0 instead of keeping the
            // current value. The service ignores the move if the slot holds no image.
            float x = ParseFloatOrDefault(request.GetWordOrEmpty(2), 0f);
            float y = ParseFloatOrDefault(request.GetWordOrEmpty(3), 0f);
            float z = ParseFloatOrDefault(request.GetWordOrEmpty(4), 0f);
            DebugTrace.Log("Presentation", $"move image request. slot={slotId}, pos=({x}, {y}, {z})");
            _imagePresentationService.Move(slotId, new Vector3(x, y, z));
        }

        private void ApplyDistLayerRequest(ScriptCommandRequest request)
        {
            string layerName = request.GetWordOrEmpty(1).Trim();
            if (string.IsNullOrWhiteSpace(layerName))
            {
                DebugTrace.Warning("Presentation", "distlayer request skipped because layer is empty.");
                return;
            }

            // Any second word other than "off" (ignoring case), including no word at all, turns
            // distortion on.
            bool enabled = !string.Equals(request.GetWordOrEmpty(2).Trim(), "off", StringComparison.OrdinalIgnoreCase);
            // The scene is searched for the catalog on every call, inactive objects included. If
            // there is no catalog or the layer is unknown, the command is skipped, but TryHandle
            // still reports it as handled.
            var catalog = UnityEngine.Object.FindAnyObjectByType<WindowSystem.ModernSceneImageCatalog>(FindObjectsInactive.Include);
            if (catalog == null || !catalog.TryResolveRoot(layerName, out RectTransform root))
            {
                DebugTrace.Warning("Presentation", $"distlayer request skipped because layer was not found. layer={layerName}");
                return;
            }

            // The component is added on first use and reused after that, so repeated distlayer
            // calls toggle one instance.
            DistortLayerEffect effect = root.GetComponent<DistortLayerEffect>();
            if (effect == null)
            {
                effect = root.gameObject.AddComponent<DistortLayerEffect>();
            }

            effect.SetDistorted(enabled);
            // Also recorded in the session store. This state is kept outside
            // ImagePresentationService, so it is not part of the image snapshot.
            CurrentSessionStore.Instance.SetDistortionLayerState(layerName, enabled);
        }

        private void ApplyStopDistLayerRequest(ScriptCommandRequest request)
        {
            string layerName = request.GetWordOrEmpty(1).Trim();
            if (string.IsNullOrWhiteSpace(layerName))
            {
                DebugTrace.Warning("Presentation", "stopdistlayer request skipped because layer is empty.");
                return;
            }

            var catalog = UnityEngine.Object.FindAnyObjectByType<WindowSystem.ModernSceneImageCatalog>(FindObjectsInactive.Include);
            if (catalog == null || !catalog.TryResolveRoot(layerName, out RectTransform root))
            {
                DebugTrace.Warning("Presentation", $"stopdistlayer request skipped because layer was not found. layer={layerName}");
                return;
            }

            // Unlike distlayer, no component is added when none exists; the session store is still
            // set to off.
            DistortLayerEffect effect = root.GetComponent<DistortLayerEffect>();
            if (effect != null)
            {
                effect.SetDistorted(false);
            }

            CurrentSessionStore.Instance.SetDistortionLayerState(layerName, false);
        }

        /// <summary>
        /// Precedence is a known parent slot, then a known slot named directly, then a remembered
        /// alias, then the default. A known slot comes back with the caller's casing, so "Chara"
        /// stays "Chara" rather than taking the spelling in _knownSlotIds.
        /// </summary>
        private string ResolveSlotId(string aliasOrSlotId, string explicitParentSlotId, string defaultSlotId)
        {
            if (IsKnownSlotId(explicitParentSlotId))
            {
                DebugTrace.Log("Presentation", $"slot resolved by explicit parent. alias={aliasOrSlotId}, parent={explicitParentSlotId}");
                return explicitParentSlotId;
            }

            if (IsKnownSlotId(aliasOrSlotId))
            {
                DebugTrace.Log("Presentation", $"slot resolved by direct slot id. slot={aliasOrSlotId}");
                return aliasOrSlotId;
            }

            if (!string.IsNullOrWhiteSpace(aliasOrSlotId) && _slotIdByAlias.TryGetValue(aliasOrSlotId, out string rememberedSlotId))
            {
                if (!string.IsNullOrWhiteSpace(rememberedSlotId))
                {
                    DebugTrace.Log("Presentation", $"slot resolved by remembered alias. alias={aliasOrSlotId}, slot={rememberedSlotId}");
                    return rememberedSlotId;
                }
            }

            DebugTrace.Log("Presentation", $"slot resolved by default. alias={aliasOrSlotId}, default={defaultSlotId}");
            // A null default becomes an empty string, which the service treats as no slot.
            return defaultSlotId ?? string.Empty;
        }

        private void RememberAlias(string alias, string slotId)
        {
            // Blank aliases or slots are ignored, so the map never holds an empty slot; a new
            // placement overwrites the alias's previous slot.
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(slotId))
            {
                return;
            }

            _slotIdByAlias[alias] = slotId;
        }

        private static bool IsKnownSlotId(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
            {
                return false;
            }

            for (int index = 0; index < _knownSlotIds.Length; index++)
            {
                if (string.Equals(_knownSlotIds[index], slotId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static float ParseFloatOrDefault(string raw, float defaultValue)
        {
            // Parsed with the invariant culture, so "1.5" reads the same whatever the system's
            // decimal mark is.
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
        }

        private static float ReadFloatSetting(string settings, string key, float defaultValue)
        {
            // A missing key yields an empty string, which fails to parse and returns the default.
            // "x=1,5" also fails under the invariant culture and gives the default.
            return float.TryParse(ReadSettingOrDefault(settings, key, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns the trimmed value of the first entry whose key matches ignoring case, so key "X"
        /// in "hero; x = 12 ;x=3" gives "12". Entries without '=' or starting with it are skipped.
        /// A blank settings string or key returns the default, and a null default becomes "".
        /// </summary>
        private static string ReadSettingOrDefault(string settings, string key, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(settings) || string.IsNullOrWhiteSpace(key))
            {
                return defaultValue ?? string.Empty;
            }

            string[] parts = settings.Split(';');
            for (int index = 0; index < parts.Length; index++)
            {
                string part = parts[index].Trim();
                int equalIndex = part.IndexOf('=');
                if (equalIndex <= 0)
                {
                    continue;
                }

                string partKey = part.Substring(0, equalIndex).Trim();
                if (!string.Equals(partKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return part.Substring(equalIndex + 1).Trim();
            }

            return defaultValue ?? string.Empty;
        }
    }
}
