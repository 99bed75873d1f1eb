namespace NovelGame { public class FinalFileCharacterStripController : UnityEngine.MonoBehaviour { public enum FileCategory { Character, Item, InfoShikinuri, InfoSpirit, InfoEvent } } }
