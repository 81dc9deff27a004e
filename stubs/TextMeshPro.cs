// Stand-in for TextMeshPro (TMPro): a text component that keeps its settings and measures wrapped
// text plainly, so that a panel's height can follow its text.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : Graphic
    {
        private const float CharacterWidth = 0.5f;  // of the font size
        private const float LineHeight = 1.2f;      // of the font size

        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public bool richText = true;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;

        // The size of the text wrapped at the width: rich-text tags left out, each character half
        // the font size wide, each line 1.2 font sizes high.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * CharacterWidth)));
            int lines = 0;
            int widest = 0;
            foreach (string paragraph in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                int length = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    if (length > 0 && length + 1 + word.Length > perLine)
                    {
                        lines++;
                        length = 0;
                    }
                    length += (length > 0 ? 1 : 0) + word.Length;
                    widest = Math.Max(widest, Math.Min(length, perLine));
                }
            }
            return new Vector2(widest * fontSize * CharacterWidth, lines * fontSize * LineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
