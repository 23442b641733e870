// Stand-in for the host program's ILStandardLIB library: token strings, application flags and resources.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace ILStandardLIB
{
    public static class ilLIB
    {
        public static readonly ilAppFlags AppFlags = new ilAppFlags();
        public static readonly ilApplicationGlobal ApplicationGlobalObject = new ilApplicationGlobal();

        /// <summary>The value of key in "Key=Value;Key=Value" (keys compared case-insensitively), or "".</summary>
        public static string ReadToken(string key, string text, string sep)
        {
            foreach (string token in Tokens(text, sep))
                if (IsKey(token, key))
                    return token.Substring(token.IndexOf('=') + 1).Trim();
            return "";
        }

        /// <summary>text with key set to value: replaced where it stands, else appended.</summary>
        public static string WriteToken(string key, string text, string value, string sep)
        {
            List<string> tokens = Tokens(text, sep).Where(t => t.Trim() != "").ToList();
            string token = key + "=" + value;
            int i = tokens.FindIndex(t => IsKey(t, key));
            if (i < 0)
                tokens.Add(token);
            else
                tokens[i] = token;
            return string.Join(sep, tokens);
        }

        static string[] Tokens(string text, string sep)
        {
            return (text ?? "").Split(new string[] { sep }, StringSplitOptions.None);
        }

        static bool IsKey(string token, string key)
        {
            int eq = token.IndexOf('=');
            return eq > 0 && string.Equals(token.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Raises an error that should not happen in normal use.</summary>
        public static void ThrowExceptionSNH(string msg)
        {
            throw new InvalidOperationException(msg);
        }

        public static void ThrowException(string msg)
        {
            throw new ApplicationException(msg);
        }

        /// <summary>A double as SQL writes it: a decimal point, whatever the culture.</summary>
        public static string d2s(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Makes the columns named in "A;B;C" editable and all others read-only.</summary>
        public static void SetColumnsToEditable(DataTable table, string columns)
        {
            string[] editable = columns.Split(';');
            foreach (DataColumn column in table.Columns)
                column.ReadOnly = !editable.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsEqual(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ilAppFlags
    {
        public string UserGID;
        public bool EnableWPs, IsStandAlone, DisableNewProject, DisableDeleteProject, DisableUserLogin, DisableUserIsAlive,
            ShowWPCode, ShowWPId, DisableUsersEdit, DisableExportProject, DisableImportProject, ShowServerName, CalcInTrees;
    }

    public class ilApplicationGlobal
    {
        public bool SplitDrawings = true;

        public void DisableSplitDrawings()
        {
            SplitDrawings = false;
        }
    }

    public static class ilStandardLIB
    {
        /// <summary>The host's string resources; the stand-in has no translations and gives the name itself.</summary>
        public static class RsrcMngr
        {
            public static string GetStrRsrc(string name)
            {
                return name;
            }
        }
    }
}
