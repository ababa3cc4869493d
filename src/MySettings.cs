/*
 * Keeps string settings as key/value rows of one two-column table, loaded from and written back to
 * an XML file. The file is used only when it holds exactly one table with columns types and
 * values; otherwise an empty table of that shape is used. GetValue and SetValue work in memory on
 * the first matching row, so changes reach the file only through Save, and every method swallows
 * exceptions.
 */
using System.Data;

namespace TCPUDP
{
    class MySettings
    {
        #region Fields

        private DataSet ds;
        private string fileName;

        #endregion

        #region Ctor

        internal MySettings(string fileName)
        {
            // Stays false on any read error or shape mismatch, so those cases fall through to the
            // empty table below.
            bool iswright = false;
            this.fileName = fileName;
            try
            {
                if (System.IO.File.Exists(fileName))
                {
                    ds = new DataSet("MySettings");
                    ds.ReadXml(fileName);
                    if ((ds.Tables.Count == 1)&&(ds.Tables[0].Columns.Count == 2))
                    {
                        if ((ds.Tables[0].Columns[0].ColumnName == "types")&&(ds.Tables[0].Columns[1].ColumnName == "values"))
                            iswright = true;
                    }
                }
            }
            catch
            {

            }

            // A file of another shape is dropped here, and a later Save overwrites it with this
            // table.
            if (!iswright)
            {
                ds = new DataSet("MySettings");
                DataTable table = new DataTable("Settings");
                table.Columns.Add("types", typeof(string));
                table.Columns.Add("values", typeof(string));
                ds.Tables.Add(table);
            }
        }

        #endregion

        #region Methods

        internal string GetValue(string types)
        {
            try
            {
                if (ds != null)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        if (dr["types"].ToString() == types)
                        {
                            return dr["values"].ToString();
                        }
                    }
                }
            }
            catch
            {

            }
            // Null means either no matching key or a swallowed exception; callers cannot tell
            // which.
            return null;
        }

        internal void SetValue(string types, string values)
        {
            try
            {
                if (ds != null)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        if (dr["types"].ToString() == types)
                        {
                            dr["values"] = values;
                            return;
                        }
                    }
                    // No row matched, so a new row is appended; later calls with the same key
                    // update it instead.
                    DataRow data = ds.Tables[0].NewRow();
                    data["types"] = types;
                    data["values"] = values;
                    ds.Tables[0].Rows.Add(data);
                }
            }
            catch
            {

            }
        }

        internal void Save()
        {
            try
            {
                if (ds != null)
                {
                    ds.WriteXml(fileName);
                }
            }
            catch
            {

            }
        }

        #endregion
    }
}
