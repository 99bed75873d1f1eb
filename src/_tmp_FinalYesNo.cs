namespace NovelGame { public class FinalYesNoConfirmController : UnityEngine.MonoBehaviour {} }
