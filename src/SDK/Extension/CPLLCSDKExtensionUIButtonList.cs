using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The UI board: each button's text and selected state by button id, as the board shows them.
    /// </summary>
    public class CPLLCSDKExtensionUIBoard
    {
        public readonly Dictionary<int, string> text = new Dictionary<int, string>();
        public readonly Dictionary<int, bool> selected = new Dictionary<int, bool>();
    }

    /// <summary>
    /// The list item of up to number buttons on the board, with ids from firstId on.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly CPLLCSDKExtensionUIBoard board;
        protected readonly IEnumerable<int> ids;

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKExtensionUIBoard uiBoard, string coverType, int firstId, String item, int number)
        {
            board = uiBoard;
            ids = Enumerable.Range(firstId, number);
        }
    }

    /// <summary>
    /// A button list with one mode selected at a time; a button's text is its mode.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKExtensionUIBoard uiBoard, string coverType, int firstId, String item, int number) :
            base(uiBoard, coverType, firstId, item, number) { }

        public string Current => ids.Where(i => board.selected.GetValueOrDefault(i)).Select(i => board.text[i]).FirstOrDefault() ?? String.Empty;

        public void setMode(String mode)
        {
            // A mode that has no button yet takes the next free one.
            int id = ids.FirstOrDefault(i => board.text.GetValueOrDefault(i) == mode, -1);
            if (id < 0) { id = ids.FirstOrDefault(i => !board.text.ContainsKey(i), -1); }
            if (id >= 0) { board.text[id] = mode; }
            foreach (int i in ids) { board.selected[i] = i == id; }
        }
    }
}
