/*
 * Serializable record of four values (a chapter string, a number, a description and a play-data
 * string), all filled in by the constructor.
 */
using System;
namespace NovelGame {
    [Serializable]
    public class SaveLoadFile {
        public string FileChapter;
        public int FileNumber;
        public string FileDescription;
        public string FilePlayData;

        public SaveLoadFile(string chapter, int number, string description, string playdata) {
            FileChapter = chapter;
            FileNumber = number;
            FileDescription = description;
            FilePlayData = playdata;
        }
    }
}
