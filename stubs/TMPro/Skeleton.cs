using System;
namespace TMPro { public class TMP_Text : UnityEngine.UI.MaskableGraphic {} public class TextMeshProUGUI : TMP_Text {} public class TMP_InputField : UnityEngine.UI.Selectable {} public enum FontStyles { Normal = 0 } }
namespace TMP_Ruby { public class TextMeshProRuby : UnityEngine.MonoBehaviour {} public static class TMProRubyUtil { public struct RubyTextMetrics {} } }
