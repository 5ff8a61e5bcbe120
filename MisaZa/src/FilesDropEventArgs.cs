/*
 * Carries dropped file and folder paths to FilesDropped listeners.
 */
using System;
using System.Collections.Generic;

namespace MisaZa
{
    public class FilesDropEventArgs : EventArgs
    {
        public List<string> Files;
    }
}
