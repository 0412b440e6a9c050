// Stand-in for tinyfd's native file dialogs: shows the title and takes the answer from the next
// input line; an empty answer is a cancelled dialog.
using System;

namespace tinyfd
{
    public static class TinyFileDialogs
    {
        public static string OpenFileDialog(string title, string defaultPath, string[] filterPatterns, string filterDescription, bool allowMultipleSelects) => Ask(title);
        public static string SaveFileDialog(string title, string defaultPath, string[] filterPatterns, string filterDescription) => Ask(title);

        static string Ask(string title)
        {
            Console.WriteLine(title + "?");
            var answer = Console.ReadLine()?.Trim();
            return string.IsNullOrEmpty(answer) ? null : answer;
        }
    }
}
