using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NetNetServiceExe
{
    /// <summary>
    /// AsDataView on a LINQ query over DataRows, for Mono: its System.Data.DataSetExtensions throws
    /// PlatformNotSupportedException there. BulkUploadPGLimits.ProcessPGRequest filters the
    /// product periodicities with AsEnumerable().Where(...).AsDataView().ToTable(); an extension
    /// method of the callers' own namespace is found before the one System.Data brings in.
    /// </summary>
    internal static class DataRowQueryExtensions
    {
        /// <summary>
        /// A view of the rows the query yields, copied into a table of the same columns (an empty
        /// table when it yields none).
        /// </summary>
        internal static DataView AsDataView(this EnumerableRowCollection<DataRow> source)
        {
            List<DataRow> lstRows = source.ToList();
            DataTable dtRows = lstRows.Count > 0 ? lstRows[0].Table.Clone() : new DataTable();
            foreach (DataRow drRow in lstRows)
            {
                dtRows.ImportRow(drRow);
            }
            return new DataView(dtRows);
        }
    }
}
