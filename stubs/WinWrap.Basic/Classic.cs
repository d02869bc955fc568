// Stand-in for WinWrap Basic's event arguments (WinWrap.Basic.Classic), part of a commercial script engine that no registry serves.
using System;

namespace WinWrap.Basic.Classic
{
    public class TextEventArgs : EventArgs
    {
        public string Text { get; }

        public TextEventArgs(string text)
        {
            Text = text;
        }
    }

    /// <summary>Raised when the engine needs the text of a module it is asked to load.</summary>
    public class ReadMacroEventArgs : EventArgs
    {
        public string FileName { get; }
        public string Code { get; set; }
        public bool Changed { get; set; }
        public bool Cancel { get; set; }

        public ReadMacroEventArgs(string fileName)
        {
            FileName = fileName;
        }
    }
}
