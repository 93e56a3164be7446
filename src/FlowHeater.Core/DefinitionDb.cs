/*
 * Reads the Definition table of a SQLite file in rowid order, copies the result and trace CSV
 * files of a run next to the definition, and copies a Telegramm table into a new SQLite file. Each
 * part has a Connect call that stores its settings and must precede the matching read or copy:
 * ConnectDb before ReadDefinition, Connect and ConnectCSV before ImportCSV, and
 * ConnectOldteleTableDb before ImportOldTeleTableDb and ExportTeleTableDb.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace FlowHeater.Core
{
    // Die Definition ist eine SQLite Datenbank
    public class DefinitionDb
    {
        #region Fields

        private readonly int m_Timeout;

        private SqliteConnection m_Connection;

        private string m_WriteFilename;

        private string m_Appendix;

        private bool m_Header;

        private DataTable m_TeleTable;

        #endregion

        #region Ctor

        // timeout: Sekunden, die SQLite auf eine gesperrte Datei wartet
        public DefinitionDb(int timeout)
        {
            m_Timeout = timeout;
        }

        #endregion

        #region Definition and write target

        // Geoeffnet wird beim ersten Lesen, Fehler meldet der Fitter
        public void ConnectDb(string file)
        {
            // The connection is only created here; the data adapter in Fill opens a closed
            // connection for the fill and closes it again.
            m_Connection = new SqliteConnection($"Data Source={file};Default Timeout={m_Timeout}");
        }

        public void DisconnectDb()
        {
            m_Connection?.Dispose();
            m_Connection = null;
        }

        public void Connect(string writefilename)
        {
            m_WriteFilename = writefilename;
        }

        public void Disconnect()
        {
            m_WriteFilename = null;
        }

        internal DataTable ReadDefinition()
        {
            DataTable table = new DataTable("Definition");
            Fill(table);
            return table;
        }

        private void Fill(DataTable table)
        {
            // The DataTable name doubles as the SQL table name, and ordering by rowid keeps rows
            // in insertion order, which the loop numbering and mixing rely on.
            using (SqliteDataAdapter adapter = new SqliteDataAdapter($"SELECT * FROM {table.TableName} ORDER BY rowid", m_Connection)) adapter.Fill(table);
        }

        #endregion

        #region CSV export

        public void ConnectCSV(string readfilename, string appendix, bool header)
        {
            m_Appendix = appendix;
            m_Header = header;
        }

        // Jede Tabellendatei des Schreibziels neben die Definition kopieren
        public void ImportCSV(string readfilename, string[] tables)
        {
            foreach (string table in tables)
            {
                string source = m_WriteFilename + table;
                if (!File.Exists(source)) continue;
                // Example: readfilename d/plant.db, appendix v2 and table .result.csv give
                // d/plant.v2.result.csv; source files that do not exist are skipped.
                string target = Path.Combine(Path.GetDirectoryName(readfilename), Path.GetFileNameWithoutExtension(readfilename) + "." + m_Appendix + table);
                // Without header, the first line, which holds the column names, is dropped.
                File.WriteAllLines(target, File.ReadAllLines(source).Skip(m_Header ? 0 : 1));
            }
        }

        public void DisconnectCSV()
        {
            m_Appendix = null;
        }

        #endregion

        #region Telegram export

        public void ConnectOldteleTableDb()
        {
            m_TeleTable = new DataTable("Telegramm");
        }

        public void ImportOldTeleTableDb()
        {
            Fill(m_TeleTable);
        }

        // Tabelle Telegramm in eine neue SQLite Datenbank
        public void ExportTeleTableDb(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (SqliteConnection connection = new SqliteConnection($"Data Source={file}"))
            {
                connection.Open();
                // Column names are quoted so names with spaces or keywords still work, and values
                // go in as @p0, @p1 and so on by column ordinal.
                string columns = String.Join(",", m_TeleTable.Columns.Cast<DataColumn>().Select(c => $"\"{c.ColumnName}\""));
                string values = String.Join(",", m_TeleTable.Columns.Cast<DataColumn>().Select(c => "@p" + c.Ordinal));
                // The target must not yet hold a Telegramm table, or CREATE TABLE throws.
                new SqliteCommand($"CREATE TABLE Telegramm ({columns})", connection).ExecuteNonQuery();
                foreach (DataRow row in m_TeleTable.Rows)
                {
                    using (SqliteCommand command = new SqliteCommand($"INSERT INTO Telegramm VALUES ({values})", connection))
                    {
                        foreach (DataColumn c in m_TeleTable.Columns) command.Parameters.AddWithValue("@p" + c.Ordinal, row[c]);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion
    }
}
