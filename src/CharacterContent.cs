/*
 * Holds one character entry's UI. Awake finds the Image and two text components on serialized
 * transforms, and SetCharacterData fills in the sprite and both names. A description is only
 * stored for other code to read back and is not displayed here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    public class CharacterContent : MonoBehaviour
    {
        [SerializeField] Transform characterImageTransform;
        [SerializeField] Transform characterMainNameTransform;
        [SerializeField] Transform characterRubyTransform;
        Image characterImage;
        TextMeshProUGUI characterMainNameText;
        TextMeshProUGUI characterRubyText;
        string Description;
        public Image selectionImage;

        /// <summary>
        /// Must run before SetCharacterData, which writes through the components found here.
        /// </summary>
        void Awake(){
            characterImage = characterImageTransform.GetComponent<Image>();
            characterMainNameText = characterMainNameTransform.GetComponent<TextMeshProUGUI>();
            characterRubyText = characterRubyTransform.GetComponent<TextMeshProUGUI>();
        }

        public void SetCharacterData(Sprite character, string kanjiName, string hiraganaName){
            characterImage.sprite = character;
            characterMainNameText.text = kanjiName;
            characterRubyText.text = hiraganaName;
        }

        /// <summary>
        /// The stored text is returned unchanged by GetDescription.
        /// </summary>
        public void SetDescription(string description){
            this.Description = description;
        }
        public string GetDescription(){
            return Description;
        }
    }
}
