// SQL Server stand-in (mode "sqlserver"): SqlBulkCopy. Answers the destination-metadata batch from the
// PostgreSQL table's columns, remembers the "insert bulk" column list, and inserts the bulk-load rows.
using Npgsql;

namespace StandIns;

internal sealed partial class SqlServerSession
{
    private const string BULK_METADATA = "select @@trancount; SET FMTONLY ON select * from ";
    private string m_strBulkTable;
    private List<string> m_lstBulkColumns;

    /// <summary><c>select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF; exec ..sp_tablecollations_100 N'T'</c>:
    /// three result sets (transaction count, the table's columns without rows, one row per column:
    /// colid, name, tds_collation_100, collation_100 — SqlClient reads the fourth as the collation name).</summary>
    private bool BulkMetadata(string strSql, TdsWriter oWriter)
    {
        if (!strSql.StartsWith(BULK_METADATA, StringComparison.OrdinalIgnoreCase)) return false;
        int iEnd = strSql.IndexOf(" SET FMTONLY OFF", BULK_METADATA.Length, StringComparison.OrdinalIgnoreCase);
        string strTable = PgName(strSql.Substring(BULK_METADATA.Length, iEnd - BULK_METADATA.Length).Trim());
        List<TdsColumn> lstColumns = TableColumns(strTable);

        var lstCount = new List<TdsColumn> { TdsColumn.ForClrType("", typeof(int)) };
        oWriter.ColMetadata(lstCount);
        // An open transaction always shows as 1 here, while SQL Server's @@trancount counts nested
        // transactions and can be higher.
        oWriter.Row(lstCount, new object[] { m_lTransaction != 0 ? 1 : 0 });
        oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_MORE | TdsWriter.DONE_COUNT, 1);

        oWriter.ColMetadata(lstColumns);
        oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_MORE, 0);

        var lstCollations = new List<TdsColumn>
        {
            TdsColumn.ForClrType("colid", typeof(int)), TdsColumn.ForClrType("name", typeof(string)),
            TdsColumn.ForClrType("tds_collation_100", typeof(byte[])), TdsColumn.ForClrType("collation_100", typeof(string))
        };
        oWriter.ColMetadata(lstCollations);
        for (int i = 0; i < lstColumns.Count; i++)
        {
            bool bText = lstColumns[i].bType == TdsColumn.NVARCHAR;
            // Every text column gets this one fixed collation name, whereas SQL Server reports
            // each column's own collation.
            oWriter.Row(lstCollations, new object[] { i + 1, lstColumns[i].strName, bText ? TdsWriter.Collation : null,
                bText ? "SQL_Latin1_General_CP1_CI_AS" : null });
        }
        oWriter.Done(TdsWriter.DONEINPROC, TdsWriter.DONE_MORE | TdsWriter.DONE_COUNT, lstColumns.Count);
        oWriter.ReturnStatus(0);
        oWriter.Done(TdsWriter.DONEPROC, TdsWriter.DONE_MORE, 0);
        oWriter.Done(TdsWriter.DONE, 0, 0);
        return true;
    }

    /// <summary>The table's columns in order, typed for SqlClient (identity/serial columns flagged as such).</summary>
    private List<TdsColumn> TableColumns(string strTable)
    {
        const string SQL = "SELECT a.attname::text, t.typname::text, a.atttypmod, a.attnotnull, " +
            "(a.attidentity <> '' OR coalesce(pg_get_expr(d.adbin, d.adrelid) LIKE 'nextval(%', false)) " +
            "FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid " +
            "LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum " +
            "WHERE a.attrelid = to_regclass($1) AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum";
        var lstColumns = new List<TdsColumn>();
        using (var oCommand = new NpgsqlCommand(SQL, m_oPg))
        {
            oCommand.Parameters.Add(new NpgsqlParameter { Value = strTable });
            using NpgsqlDataReader oReader = oCommand.ExecuteReader();
            while (oReader.Read())
            {
                TdsColumn oColumn = TdsColumn.ForPgType(oReader.GetString(0), oReader.GetString(1), oReader.GetInt32(2));
                oColumn.iFlags = (oReader.GetBoolean(3) ? 0 : 0x0001) | (oReader.GetBoolean(4) ? 0x0010 : 0x0004);
                lstColumns.Add(oColumn);
            }
        }
        if (lstColumns.Count == 0) throw new InvalidOperationException($"Invalid object name '{strTable}'.");
        return lstColumns;
    }

    /// <summary><c>insert bulk T ([col] type, …) [with (…)]</c>: remembers the table and the column names.</summary>
    private bool InsertBulk(string strSql, TdsWriter oWriter)
    {
        string strText = strSql.TrimStart();
        if (!strText.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase)) return false;
        int iOpen = strText.IndexOf('(');
        m_strBulkTable = PgName(strText.Substring(12, iOpen - 12).Trim());
        m_lstBulkColumns = new List<string>();
        int iDepth = 0;
        bool bExpectName = false;
        // Only the column names are kept. The declared types and any with (...) hints such as
        // TABLOCK or FIRE_TRIGGERS are ignored, because the scan stops at the closing parenthesis.
        for (int i = iOpen; i < strText.Length; i++)
        {
            char c = strText[i];
            if (iDepth == 1 && bExpectName && !char.IsWhiteSpace(c))
            {
                var sb = new System.Text.StringBuilder();
                if (c == '[')
                    for (i++; i < strText.Length && !(strText[i] == ']' && (i + 1 >= strText.Length || strText[i + 1] != ']')); i++)
                    {
                        sb.Append(strText[i]);
                        if (strText[i] == ']') i++;
                    }
                else
                    for (; i < strText.Length && !char.IsWhiteSpace(strText[i]); i++) sb.Append(strText[i]);
                m_lstBulkColumns.Add(sb.ToString());
                bExpectName = false;
                continue;
            }
            if (c == '(') { iDepth++; if (iDepth == 1) bExpectName = true; }
            else if (c == ')') { if (--iDepth == 0) break; }
            else if (c == ',' && iDepth == 1) bExpectName = true;
        }
        oWriter.Done(TdsWriter.DONE, 0, 0);
        return true;
    }

    /// <summary>Bulk-load message: COLMETADATA, ROWs, DONE; the rows are inserted into the table named by "insert bulk".</summary>
    private void BulkLoad(byte[] abData, TdsWriter oWriter)
    {
        if (m_strBulkTable == null) throw new InvalidOperationException("bulk load data without a preceding insert bulk");
        var oReader = new TdsReader(abData);
        if (oReader.Byte() != 0x81) throw new InvalidOperationException("bulk load data does not start with COLMETADATA");
        int iCount = oReader.UShort();
        var aoTypes = new TdsType[iCount];
        var lstNames = new List<string>();
        for (int i = 0; i < iCount; i++)
        {
            oReader.Int(); oReader.UShort();
            aoTypes[i] = oReader.TypeInfo();
            lstNames.Add(oReader.BVarchar());
        }
        var lstRows = new List<string[]>();
        while (oReader.More && oReader.Byte() == 0xD1)
        {
            string[] astrValues = new string[iCount];
            for (int i = 0; i < iCount; i++) astrValues[i] = oReader.ValueText(aoTypes[i]);
            lstRows.Add(astrValues);
        }
        if (m_lstBulkColumns.Count == iCount) lstNames = m_lstBulkColumns;
        string strTable = m_strBulkTable;
        m_strBulkTable = null;

        string strInsert = $"INSERT INTO {Quote(strTable)} ({string.Join(", ", lstNames.Select(Quote))}) " +
            $"VALUES ({string.Join(", ", lstNames.Select((n, i) => "$" + (i + 1)))})";
        // Rows are inserted one INSERT at a time, with the values as text for PostgreSQL to
        // convert, rather than by SQL Server's bulk load.
        InOwnTransaction(() =>
        {
            using NpgsqlCommand oCommand = Command(strInsert, new string[iCount]);
            foreach (string[] astrValues in lstRows)
            {
                for (int i = 0; i < iCount; i++) oCommand.Parameters[i].Value = (object)astrValues[i] ?? DBNull.Value;
                oCommand.ExecuteNonQuery();
            }
        });
        Log($"bulk insert {strTable} {lstRows.Count} rows");
        oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_COUNT, lstRows.Count);
    }
}
