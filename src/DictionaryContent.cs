/*
 * Caches two TextMeshPro labels in Awake, then SetDictionaryData fills them and stores a combined
 * string that GetDescription returns, so SetDictionaryData must run after Awake.
 */
using UnityEngine;
using TMPro;

namespace NovelGame
{
    public class DictionaryContent : MonoBehaviour
    {
        [SerializeField]
        private Transform DictionaryNameTransform;        // 用語名テキストのTransform
        [SerializeField]
        private Transform DictionaryDescriptionTransform;      // 用語説明テキストのTransform
        
        private TextMeshProUGUI DictionaryNameText;
        private TextMeshProUGUI DictionaryDescriptionText;
        private string Description;
        public UnityEngine.UI.Image selectionImage; //選択されているときのハイライトイメージ

        private void Awake()
        {
            DictionaryNameText = DictionaryNameTransform.GetComponent<TextMeshProUGUI>();
            DictionaryDescriptionText = DictionaryDescriptionTransform.GetComponent<TextMeshProUGUI>();
        }

        public void SetDictionaryData(string name, string description)
        {
            DictionaryNameText.text = name;
            DictionaryDescriptionText.text = description;
            // Joined with a full-width colon, e.g. name "A" and description "B" give "A：B"; stays
            // null until the first SetDictionaryData call.
            Description = name + "：" + description;
        }

        public string GetDescription()
        {
            return Description;
        }

       
    }
}
