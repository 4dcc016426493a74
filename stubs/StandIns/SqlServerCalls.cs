// SQL Server stand-in (mode "sqlserver"): procedure calls and plain SQL on PostgreSQL. A procedure is the
// PostgreSQL function of the same name (lower-case), called with the values in order as untyped text.
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace StandIns;

internal sealed partial class SqlServerSession
{
    private readonly Dictionary<string, string> m_dictReturnKinds = new();

    #region Exec text

    /// <summary>Parses <c>Exec proc arg, arg</c>; an argument is a literal ('it''s', N'x', 12, NULL) or an
    /// @name looked up in dictParams. Returns false when the text is not a single Exec.</summary>
    private static bool ParseExec(string strSql, Dictionary<string, string> dictParams, out string strProc, out List<string> lstValues)
    {
        strProc = null;
        lstValues = new List<string>();
        int i = 0;
        SkipSpace(strSql, ref i);
        string strKeyword = Token(strSql, ref i);
        if (!strKeyword.Equals("exec", StringComparison.OrdinalIgnoreCase) && !strKeyword.Equals("execute", StringComparison.OrdinalIgnoreCase))
            return false;
        SkipSpace(strSql, ref i);
        strProc = Token(strSql, ref i);
        if (strProc.Length == 0 || strProc.StartsWith('@')) return false;

        for (bool bFirst = true; ; bFirst = false)
        {
            SkipSpace(strSql, ref i);
            if (i >= strSql.Length || strSql[i] == ';') break;
            if (!bFirst)
            {
                if (strSql[i] != ',') return false;
                i++;
                SkipSpace(strSql, ref i);
            }
            if (i < strSql.Length && strSql[i] == '@')
            {
                // "@name = value" binds by position like the rest
                int iAt = i;
                Identifier(strSql, ref i);
                SkipSpace(strSql, ref i);
                if (i < strSql.Length && strSql[i] == '=') { i++; SkipSpace(strSql, ref i); }
                else i = iAt;
            }
            lstValues.Add(Argument(strSql, ref i, dictParams));
            int iAfter = i;
            SkipSpace(strSql, ref i);
            string strWord = Token(strSql, ref i);
            // An OUTPUT or OUT marker is skipped, so output values are never sent back, whereas
            // SQL Server returns them to the caller.
            if (!strWord.Equals("output", StringComparison.OrdinalIgnoreCase) && !strWord.Equals("out", StringComparison.OrdinalIgnoreCase))
                i = iAfter;
        }
        while (i < strSql.Length && (strSql[i] == ';' || char.IsWhiteSpace(strSql[i]))) i++;
        return i >= strSql.Length;
    }

    private static string Argument(string s, ref int i, Dictionary<string, string> dictParams)
    {
        if (i >= s.Length) throw new InvalidOperationException("Incorrect syntax near the end of the Exec statement.");
        if (s[i] == '@')
        {
            string strName = Identifier(s, ref i);
            if (dictParams == null || !dictParams.TryGetValue(strName, out string strValue))
                throw new InvalidOperationException($"Must declare the scalar variable \"{strName}\".");
            return strValue;
        }
        if ((s[i] == 'N' || s[i] == 'n') && i + 1 < s.Length && s[i + 1] == '\'') i++;
        if (s[i] == '\'')
        {
            var sb = new StringBuilder();
            for (i++; ; i++)
            {
                if (i >= s.Length) throw new InvalidOperationException("Unclosed quotation mark in the Exec statement.");
                if (s[i] == '\'')
                {
                    if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                    i++;
                    return sb.ToString();
                }
                sb.Append(s[i]);
            }
        }
        string strToken = Token(s, ref i);
        if (strToken.Length == 0) throw new InvalidOperationException($"Incorrect syntax near '{s[i]}' in the Exec statement.");
        // DEFAULT is passed as NULL, so the function gets a null value, whereas SQL Server would
        // use the parameter's declared default.
        return strToken.Equals("null", StringComparison.OrdinalIgnoreCase) || strToken.Equals("default", StringComparison.OrdinalIgnoreCase) ? null : strToken;
    }

    private static void SkipSpace(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    private static string Token(string s, ref int i)
    {
        int iStart = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ',' && s[i] != ';') i++;
        return s.Substring(iStart, i - iStart);
    }

    private static string Identifier(string s, ref int i)
    {
        int iStart = i;
        for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$'); i++) { }
        return s.Substring(iStart, i - iStart);
    }

    #endregion

    #region Calls

    /// <summary>Calls the function named like the procedure and writes its result sets, RETURNSTATUS 0 and DONEPROC.</summary>
    private void CallProcedure(string strProc, List<string> lstValues, TdsWriter oWriter, bool bInBatch)
    {
        string strFunction = PgName(strProc);
        string strCall = Quote(strFunction) + "(" + string.Join(", ", lstValues.Select((v, i) => "$" + (i + 1))) + ")";
        switch (ReturnKind(strFunction))
        {
            case "void":
                using (NpgsqlCommand oCommand = Command("SELECT " + strCall, lstValues)) oCommand.ExecuteNonQuery();
                break;
            case "refcursor":
                InOwnTransaction(() =>
                {
                    var lstCursors = new List<string>();
                    using (NpgsqlCommand oCommand = Command("SELECT * FROM " + strCall, lstValues))
                    using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                        while (oReader.Read()) if (!oReader.IsDBNull(0)) lstCursors.Add(oReader.GetString(0));
                    foreach (string strCursor in lstCursors)
                    {
                        using (NpgsqlCommand oCommand = Command("FETCH ALL FROM " + Quote(strCursor), null))
                        using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                            WriteResults(oReader, oWriter, TdsWriter.DONEINPROC);
                        Execute("CLOSE " + Quote(strCursor));
                    }
                });
                break;
            default:
                using (NpgsqlCommand oCommand = Command("SELECT * FROM " + strCall, lstValues))
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                    WriteResults(oReader, oWriter, TdsWriter.DONEINPROC);
                break;
        }
        // The return status is always 0, whereas SQL Server would report the value the procedure
        // returns.
        oWriter.ReturnStatus(0);
        oWriter.Done(TdsWriter.DONEPROC, bInBatch ? TdsWriter.DONE_MORE : 0, 0);
    }

    /// <summary>"void", "refcursor" or "rows", from pg_proc (cached once found).</summary>
    private string ReturnKind(string strFunction)
    {
        if (m_dictReturnKinds.TryGetValue(strFunction, out string strKind)) return strKind;
        using NpgsqlCommand oCommand = new NpgsqlCommand(
            "SELECT p.prorettype::regtype::text FROM pg_proc p WHERE p.proname = $1 AND pg_function_is_visible(p.oid) ORDER BY p.pronargs DESC LIMIT 1", m_oPg);
        oCommand.Parameters.Add(new NpgsqlParameter { Value = strFunction });
        object oType = oCommand.ExecuteScalar();
        if (oType == null) return "rows";                      // PostgreSQL reports the missing function
        strKind = (string)oType is "void" or "refcursor" ? (string)oType : "rows";
        m_dictReturnKinds[strFunction] = strKind;
        return strKind;
    }

    /// <summary>SQL that is not an Exec, run as it is (its @names, when values come with it, as $1, $2 …); each result set is returned.</summary>
    private void PassThrough(string strSql, TdsWriter oWriter, byte bFinalToken, Dictionary<string, string> dictParams = null)
    {
        List<string> lstValues = null;
        if (dictParams != null && dictParams.Count > 0)
        {
            var lstNames = new List<string>();
            lstValues = new List<string>();
            strSql = System.Text.RegularExpressions.Regex.Replace(strSql, @"@(\w+)", oMatch =>
            {
                string strName = "@" + oMatch.Groups[1].Value;
                if (!dictParams.TryGetValue(strName, out string strValue)) return oMatch.Value;
                int iIndex = lstNames.FindIndex(n => string.Equals(n, strName, StringComparison.OrdinalIgnoreCase));
                if (iIndex < 0) { lstNames.Add(strName); lstValues.Add(strValue); iIndex = lstNames.Count - 1; }
                return "$" + (iIndex + 1);
            });
        }
        using NpgsqlCommand oCommand = Command(strSql, lstValues);
        using NpgsqlDataReader oReader = oCommand.ExecuteReader();
        WriteResults(oReader, oWriter, bFinalToken == TdsWriter.DONE ? TdsWriter.DONE : TdsWriter.DONEINPROC);
        int iAffected = oReader.RecordsAffected;
        oWriter.Done(bFinalToken, iAffected >= 0 ? TdsWriter.DONE_COUNT : 0, Math.Max(0, iAffected));
    }

    /// <summary>Writes every result set of the reader: COLMETADATA, ROWs, DONE(more|count).</summary>
    private static void WriteResults(NpgsqlDataReader oReader, TdsWriter oWriter, byte bDoneToken)
    {
        do
        {
            if (oReader.FieldCount == 0) continue;
            var lstColumns = new List<TdsColumn>();
            for (int i = 0; i < oReader.FieldCount; i++)
            {
                Type oType;
                // A column whose type the reader cannot map to a CLR type is described to the
                // client as a string.
                try { oType = oReader.GetFieldType(i); } catch (Exception) { oType = typeof(string); }
                lstColumns.Add(TdsColumn.ForClrType(oReader.GetName(i), oType));
            }
            var lstRows = new List<object[]>();
            while (oReader.Read())
            {
                object[] aoValues = new object[oReader.FieldCount];
                oReader.GetValues(aoValues);
                lstRows.Add(aoValues);
            }
            FitDecimalScales(lstColumns, lstRows);
            oWriter.ColMetadata(lstColumns);
            foreach (object[] aoValues in lstRows) oWriter.Row(lstColumns, aoValues);
            oWriter.Done(bDoneToken, TdsWriter.DONE_MORE | TdsWriter.DONE_COUNT, lstRows.Count);
        } while (oReader.NextResult());
    }

    /// <summary>A numeric column's scale is the largest among its values, kept within what a .NET decimal holds.</summary>
    private static void FitDecimalScales(List<TdsColumn> lstColumns, List<object[]> lstRows)
    {
        for (int i = 0; i < lstColumns.Count; i++)
        {
            if (lstColumns[i].bType != TdsColumn.DECIMALN) continue;
            int iScale = 0, iDigits = 1;
            foreach (object[] aoValues in lstRows)
            {
                if (aoValues[i] is not decimal d) continue;
                iScale = Math.Max(iScale, (decimal.GetBits(d)[3] >> 16) & 0xFF);
                iDigits = Math.Max(iDigits, decimal.Truncate(Math.Abs(d)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
            }
            // SQL Server reports a column's declared scale, but here the scale comes from the
            // values. For example, 1.5 and 2.25 give scale 2 and one integer digit, so min(2, 28 -
            // 1) keeps 2.
            lstColumns[i].bScale = (byte)Math.Max(0, Math.Min(iScale, 28 - iDigits));
        }
    }

    #endregion

    #region PostgreSQL helpers

    /// <summary>A command whose values go as untyped text parameters ($1, $2 …), so PostgreSQL converts them.</summary>
    private NpgsqlCommand Command(string strSql, IList<string> lstValues)
    {
        var oCommand = new NpgsqlCommand(strSql, m_oPg) { CommandTimeout = 0 };
        if (lstValues != null)
            foreach (string strValue in lstValues)
                oCommand.Parameters.Add(new NpgsqlParameter { Value = (object)strValue ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
        return oCommand;
    }

    private void Execute(string strSql)
    {
        using NpgsqlCommand oCommand = Command(strSql, null);
        oCommand.ExecuteNonQuery();
    }

    /// <summary>Runs the work in a transaction of its own, unless the client has one open already.</summary>
    private void InOwnTransaction(Action oWork)
    {
        bool bOwnTransaction = m_lTransaction == 0;
        if (bOwnTransaction) Execute("BEGIN");
        try
        {
            oWork();
            if (bOwnTransaction) Execute("COMMIT");
        }
        catch
        {
            if (bOwnTransaction) Execute("ROLLBACK");
            throw;
        }
    }

    /// <summary>dbo.stp_X, [dbo].[stp_X] → stp_x (the name as PostgreSQL folds it unquoted).</summary>
    private static string PgName(string strName)
    {
        // The schema is dropped, so names in different schemas map to one PostgreSQL name, whereas
        // SQL Server would look the object up in the schema given.
        string strLast = strName.Split('.').Last(p => p.Length > 0);
        int iSemicolon = strLast.IndexOf(';');
        if (iSemicolon >= 0) strLast = strLast.Substring(0, iSemicolon);
        return strLast.Trim('[', ']', '"').ToLowerInvariant();
    }

    private static string Quote(string strIdentifier) => "\"" + strIdentifier.Replace("\"", "\"\"") + "\"";

    #endregion
}
