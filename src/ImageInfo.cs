/*
 * Serializable record of how one image is placed and tinted: sprite names, parent name, layer
 * order, integer position, percent scale, flags and a color code, plus static helpers that turn
 * color codes into Unity Colors. A color code is either hex (#RRGGBB or #RRGGBBAA) or a named
 * color with an optional _alpha suffix, where alpha is a percentage. GetColor and ParseColorCode
 * resolve both forms and fall back to white, logging a warning or an error, on anything they do
 * not recognize. CreateNamedColorWithAlpha builds the name_alpha form, and IsValidColorCode checks
 * a string against the same grammar.
 */
using System;
using System.Linq;
using UnityEngine;

namespace NovelGame
{
    [Serializable]
    public class ImageInfo
    {
        public string imageName;
        public string spriteName;
        public string parentObjectName;
        public int layerOrder;
        public int img_x;
        public int img_y;
        public int scale_percent;
        public string colorCode;
        public bool lockColor;
        public bool visibled;
        public bool preserveAspect;
        public string backgroundSpriteName;

        /// <summary>
        /// A null colorCode or backgroundSpriteName passed in is replaced with "white" or an empty
        /// string, so both fields start out non-null.
        /// </summary>
        public ImageInfo(string imageName, string spriteName, string parentObjectName, int layerOrder, int img_x, int img_y, int scale_percent, string colorCode = "white", bool lockColor = true, bool visibled = true, bool preserveAspect = true, string backgroundSpriteName = "")
        {
            this.imageName = imageName;
            this.spriteName = spriteName;
            this.parentObjectName = parentObjectName;
            this.layerOrder = layerOrder;
            this.img_x = img_x;
            this.img_y = img_y;
            this.scale_percent = scale_percent;
            this.colorCode = colorCode ?? "white";
            this.lockColor = lockColor;
            this.visibled = visibled;
            this.preserveAspect = preserveAspect;
            this.backgroundSpriteName = backgroundSpriteName ?? string.Empty;
        }

        public Color GetColor()
        {
            return ParseColorCode(colorCode);
        }
        
        /// <summary>
        /// The input is trimmed and lowercased first, so " #FF8000 " and "#ff8000" parse the same;
        /// any code without a leading # goes down the named-color path.
        /// </summary>
        public static Color ParseColorCode(string colorCode)
        {
            if (string.IsNullOrEmpty(colorCode))
                return Color.white;
                
            string code = colorCode.Trim().ToLower();
            
            if (!code.StartsWith("#"))
            {
                return ParseNamedColorWithAlpha(code);
            }
            
            string hex = code.Substring(1);
            try
            {
                if (hex.Length == 6) // #RRGGBB
                {
                    // Example: "#ff8000" gives bytes 255, 128 and 0, which is Color(1, 0.502, 0,
                    // 1); the six-digit form is always opaque.
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    return new Color(r / 255f, g / 255f, b / 255f, 1f);
                }
                // The last pair is alpha, e.g. "#ff000080" gives alpha 128/255, about 0.502.
                if (hex.Length == 8) // #RRGGBBAA
                {
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    byte a = Convert.ToByte(hex.Substring(6, 2), 16);
                    return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                }
                
                // Any other length, such as "#fff", logs this warning and falls through to the
                // white return below.
                Debug.LogWarning($"Invalid color code format: {colorCode}. Expected 6 or 8 hex digits.");
            }
            catch (Exception e)
            {
                // Convert.ToByte throws on non-hex digits such as "#gg0000"; the error is logged
                // and white is returned instead of the exception propagating.
                Debug.LogError($"Failed to parse color code {colorCode}: {e.Message}");
            }
            
            return Color.white;
        }

        /// <summary>
        /// Reads "name_alpha" with alpha as a percentage: "red_50" gives red at alpha 0.5, and
        /// "red_150" is clamped to 1. A string with more than one underscore skips this branch and
        /// is looked up whole, which gives white plus an unknown-color warning.
        /// </summary>
        private static Color ParseNamedColorWithAlpha(string colorName)
        {
            if (colorName.Contains("_"))
            {
                string[] parts = colorName.Split('_');
                if (parts.Length == 2)
                {
                    string baseColor = parts[0];
                    if (float.TryParse(parts[1], out float alphaPercent))
                    {
                        float alpha = Mathf.Clamp01(alphaPercent / 100f);
                        Color baseColorValue = ParseNamedColor(baseColor);
                        return new Color(baseColorValue.r, baseColorValue.g, baseColorValue.b, alpha);
                    }
                    else
                    {
                        // A non-numeric suffix such as "red_x" keeps the base color's own alpha.
                        Debug.LogWarning($"Invalid alpha value in color: {colorName}. Expected format: colorname_number");
                        return ParseNamedColor(baseColor);
                    }
                }
            }
            
            return ParseNamedColor(colorName);
        }
        
        /// <summary>
        /// The lookup ignores case, and the table is rebuilt on every call. An unknown name logs a
        /// warning and returns opaque white, which is why IsValidColorCode treats a white result as
        /// invalid unless the name is literally white.
        /// </summary>
        public static Color ParseNamedColor(string colorName)
        {
            var colors = new System.Collections.Generic.Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
            {
                { "white", new Color(1f, 1f, 1f, 1f) },
                { "gray", new Color(0.5f, 0.5f, 0.5f, 1f) },
                { "grey", new Color(0.5f, 0.5f, 0.5f, 1f) },
                { "black", new Color(0f, 0f, 0f, 1f) },
                { "transparent", new Color(1f, 1f, 1f, 0f) },
                { "blacktransparent", new Color(0f, 0f, 0f, 0f) },
                
                { "red", new Color(1f, 0f, 0f, 1f) },
                { "green", new Color(0f, 1f, 0f, 1f) },
                { "blue", new Color(0f, 0f, 1f, 1f) },
                { "yellow", new Color(1f, 1f, 0f, 1f) },
                { "cyan", new Color(0f, 1f, 1f, 1f) },
                { "magenta", new Color(1f, 0f, 1f, 1f) },
                { "orange", new Color(1f, 0.5f, 0f, 1f) },
                { "purple", new Color(0.5f, 0f, 1f, 1f) },
                { "pink", new Color(1f, 0.75f, 0.8f, 1f) },
                { "brown", new Color(0.6f, 0.3f, 0f, 1f) },
                { "sepia", new Color(0.7f, 0.54f, 0.42f, 1f) },
                
                { "clear", new Color(0, 0f, 0f, 0f) },
                { "none", new Color(0, 0f, 0f, 0f) },
                { "lightgray", new Color(0.75f, 0.75f, 0.75f, 1f) },
                { "darkgray", new Color(0.25f, 0.25f, 0.25f, 1f) },
                { "lightblue", new Color(0.68f, 0.85f, 0.9f, 1f) },
                { "lightgreen", new Color(0.56f, 0.93f, 0.56f, 1f) },
                { "lightpink", new Color(1f, 0.71f, 0.76f, 1f) },
                { "darkred", new Color(0.55f, 0f, 0f, 1f) },
                { "darkgreen", new Color(0f, 0.39f, 0f, 1f) },
                { "darkblue", new Color(0f, 0f, 0.55f, 1f) }
            };
            
            if (colors.TryGetValue(colorName, out Color color))
            {
                return color;
            }
            
            Debug.LogWarning($"Unknown named color: {colorName}. Using white as default.");
            return Color.white;
        }

        /// <summary>
        /// This applies the same null-to-"white" rule as the constructor.
        /// </summary>
        public void SetColorCode(string colorCode)
        {
            this.colorCode = colorCode ?? "white";
        }

        /// <summary>
        /// Alpha is clamped to 0–100 and formatted with no decimals, so ("red", 42.6f) gives
        /// "red_43" and ("red", 150) gives "red_100", which is the form ParseNamedColorWithAlpha
        /// reads back.
        /// </summary>
        public static string CreateNamedColorWithAlpha(string colorName, float alphaPercent)
        {
            float clampedAlpha = Mathf.Clamp(alphaPercent, 0f, 100f);
            return $"{colorName}_{clampedAlpha:F0}";
        }

        public static bool IsValidColorCode(string colorCode)
        {
            if (string.IsNullOrEmpty(colorCode))
                return false;
                
            string code = colorCode.Trim().ToLower();
            
            if (!code.StartsWith("#"))
            {
                if (code.Contains("_"))
                {
                    string[] parts = code.Split('_');
                    if (parts.Length == 2)
                    {
                        string colorName = parts[0];
                        string alphaStr = parts[1];
                        // This calls ParseNamedColor, so checking an unknown name also logs its
                        // warning; the alpha here must lie within 0–100, even though parsing
                        // itself would clamp an out-of-range value.
                        return (ParseNamedColor(colorName) != Color.white || colorName.ToLower() == "white") && 
                               float.TryParse(alphaStr, out float alpha) && alpha >= 0 && alpha <= 100;
                    }
                    return false;
                }
                return ParseNamedColor(code) != Color.white || code == "white";
            }
            
            string hex = code.Substring(1);
            // Only the length and the hex digits are checked: "#abc" fails on length and "#12345z"
            // fails on the pattern.
            return (hex.Length == 6 || hex.Length == 8) && 
                   System.Text.RegularExpressions.Regex.IsMatch(hex, @"^[0-9A-Fa-f]+$");
        }

    }
}
