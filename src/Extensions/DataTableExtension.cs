using System.Data;

namespace Lorvitor.Datastore.Extensions {
    public static class DataTableExtension {
        public static string SEPARATE_SYMBOL = ";";

        /// <summary>
        /// Writes a header row of column names, then one line per row, fields joined by
        /// SEPARATE_SYMBOL. Null cells become empty fields, so the field count stays equal to the
        /// column count.
        /// </summary>
        public static void ToCSV(this DataTable dtDataTable, string strFilePath) {
            // The file is overwritten, not appended to.
            StreamWriter sw = new StreamWriter(strFilePath, false);
            //headers    
            for (int i = 0; i < dtDataTable.Columns.Count; i++) {
                sw.Write(dtDataTable.Columns[i]);
                if (i < dtDataTable.Columns.Count - 1) {
                    sw.Write(SEPARATE_SYMBOL);
                }
            }
            sw.Write(sw.NewLine);
            foreach (DataRow drRow in dtDataTable.Rows) {
                for (int i = 0; i < dtDataTable.Columns.Count; i++) {
                    if (!Convert.IsDBNull(drRow[i])) {
                        string value = drRow[i].ToString();
                        // Values holding a comma or the separator are quoted. A value holding a
                        // quote is written as is.
                        if (value.Contains(',') || value.Contains(SEPARATE_SYMBOL)) {
                            value = String.Format("\"{0}\"", value);
                            sw.Write(value);
                        } else {
                            sw.Write(drRow[i].ToString());
                        }
                    }
                    if (i < dtDataTable.Columns.Count - 1) {
                        sw.Write(SEPARATE_SYMBOL);
                    }
                }
                sw.Write(sw.NewLine);
            }
            sw.Close();
        }
    }
}
