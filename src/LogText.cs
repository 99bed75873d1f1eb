/*
 * Serializable record holding a line number together with a name and a text string, all set once
 * through the constructor.
 */
using System;

namespace NovelGame
{
    [Serializable]
    public class LogText
    {
        public int lineNumber;
        public string name;
        public string text;

        public LogText(int lineNumber, string name, string text)
        {
            this.lineNumber = lineNumber;
            this.name = name;
            this.text = text;
        }
    }
}
