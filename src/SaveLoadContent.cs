/*
 * Shows one save/load slot. Awake caches five text components. SetData fills them from a
 * SaveLoadFile and remembers its number, so GetFileNumber can report which slot was picked. The
 * description passes through MainTextController's display parser with the emphasis colour before
 * going to a ruby-capable text.
 */
using UnityEngine;
using TMPro;
using TMP_Ruby;

namespace NovelGame
{
public class SaveLoadContent : MonoBehaviour
{
    // 強調表示色（セーブロードシーン用）
    [SerializeField]
    private Color _emphasisColorForSaveLoad = new Color(1f, 0.8f, 0.4f); // オレンジ系
    
    [SerializeField]
    private Transform NameTransform;                  // タイトルテキストのTransform
    [SerializeField]
    private Transform ChapterTransform;       // セーブロードファイルの章名テキストのTransform
    [SerializeField]
    private Transform DescriptionTransform;
    [SerializeField]
    private Transform NumberTransform;        // セーブロードファイルのファイル番号テキストのTransform
    [SerializeField]
    private Transform PlayDataTransform;

    private TextMeshProUGUI NameText;
    private TextMeshProRuby DescriptionText;
    private TextMeshProUGUI ChapterText;
    private TextMeshProUGUI NumberText;
    private TextMeshProUGUI PlayDataText;
    /// <summary>
    /// Zero until SetData runs.
    /// </summary>
    private int Number;
    public UnityEngine.UI.Image selectionImage; //選択されているときのハイライトイメージ

    private void Awake()
    {
         NameText = NameTransform.GetComponent<TextMeshProUGUI>();
         DescriptionText = DescriptionTransform.GetComponent<TextMeshProRuby>();
         ChapterText = ChapterTransform.GetComponent<TextMeshProUGUI>();
         NumberText = NumberTransform.GetComponent<TextMeshProUGUI>();
         PlayDataText = PlayDataTransform.GetComponent<TextMeshProUGUI>();
    }

    public void SetData(SaveLoadFile saveLoadFile)
    {
        Number = saveLoadFile.FileNumber;
        // The title label is always the fixed word for "file"; the slot's number is shown
        // separately in NumberText.
        NameText.text = "ファイル";
        string parsedText = MainTextController.ParseTextForDisplay(
    saveLoadFile.FileDescription,
    _emphasisColorForSaveLoad,
    false);
        // The ruby component takes its content through its Text property rather than the usual
        // text field.
        DescriptionText.Text = parsedText;
        ChapterText.text = saveLoadFile.FileChapter;
        NumberText.text = saveLoadFile.FileNumber.ToString();
        PlayDataText.text = saveLoadFile.FilePlayData;
    }

    public int GetFileNumber()
    {
        return Number;
    }
}
}
