/*
 * Locates the SQLite database that the service writes and the tray app reads: a file in the
 * agent's common application data folder.
 */
using System;
using System.IO;

namespace CutwiseAgentCommon
{
    public static class DbPath
    {
        public static string GetPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraraVo Software/Cutwise Agent/");
            return Path.Combine(dir, "CutwiseAgent.db");
        }
    }
}
