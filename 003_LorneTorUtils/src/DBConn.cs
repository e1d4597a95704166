using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using MySql.Data.MySqlClient;

namespace LorneTor.Utils
{
    /// <summary>
    /// Every member is static and shares one lastError. Failures return null, or a null reader, and
    /// record the message instead of throwing.
    /// </summary>
    public class DBConn
    {
        /// <summary>
        /// This holds only the most recent failure from any method and is never cleared on success.
        /// Read it only right after a call has failed.
        /// </summary>
        private static string lastError = "";
        public static string GetLastError() { return lastError; }

        /// <summary>
        /// MDB_Open
        /// </summary>
        /// <param name="dbFile"> MDB Filename</param>
        /// <returns> On Success : OleDbConnection object</returns>
        ///           On Fail    : null
        public static OleDbConnection MDB_Open(string dbFile)
        {
            // "./" makes the path relative to the process working directory, not the executable's
            // folder.
            string connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=./" + dbFile + ";Jet OLEDB:Engine Type=5";

            return OLEDB_Conn(connStr);
        }//end of func

        /// <summary>
        /// MBD_Close
        /// </summary>
        /// <param name="olecon"> OleDbConnection object</param>
        public static void MDB_Close(OleDbConnection olecon)
        {
            // Throws if given the null that MDB_Open returns on failure.
            OLEDB_Close(olecon);
        }//end of func

        /// <summary>
        /// MDB_Command
        /// </summary>
        /// <param name="olecon">OleDbConnection object</param>
        /// <param name="sqlComm"> SQL Command</param>
        /// <returns> OleDbDataReader object</returns>
        public static OleDbDataReader MDB_Command(OleDbConnection olecon, string sqlComm)
        {
            return OLEDB_Command(olecon, sqlComm);
        }//end of func

        /// <summary>
        /// OLEDB_Conn
        /// </summary>
        /// <param name="conn_str">Connection String</param>
        /// <returns>Connection Object</returns>
        public static OleDbConnection OLEDB_Conn(string conn_str)
        {
            // On failure the connection is dropped and null is returned.
            OleDbConnection olecon = new OleDbConnection();

            try
            {
                olecon.ConnectionString = conn_str;
                olecon.Open();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                olecon = null;
            }

            return olecon;
        }//end of func

        /// <summary>
        /// OLEDB_Close
        /// </summary>
        /// <param name="olecon">OleDbConnection object</param>
        public static void OLEDB_Close(OleDbConnection olecon)
        {
            // Throws NullReferenceException when given the null returned by a failed OLEDB_Conn.
            olecon.Close();
        }//end of func

        /// <summary>
        /// OLEDB_Command
        /// </summary>
        /// <param name="olecon">OleDbConnection object</param>
        /// <param name="sqlComm">SQL Command</param>
        /// <returns>OleDbDataReader object</returns>
        public static OleDbDataReader OLEDB_Command(OleDbConnection olecon, string sqlComm)
        {
            // The connection must already be open. The returned reader keeps the connection busy
            // until the caller closes it.
            OleDbCommand OLEDB_comm = new OleDbCommand();
            OleDbDataReader OLEDB_Reader = null;

            OLEDB_comm.CommandText = sqlComm;
            OLEDB_comm.Connection = olecon;
            OLEDB_comm.CommandType = System.Data.CommandType.Text;

            try
            {
                OLEDB_Reader = OLEDB_comm.ExecuteReader();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

            // Null means the command failed, and lastError holds the reason.
            return OLEDB_Reader;
        }//end of func

        /// <summary>
        /// ODBC_Conn with DSN
        /// </summary>
        /// <param name="dsn">Database dsn</param>
        /// <param name="uid">Database userid</param>
        /// <param name="pwd">Password</param>
        /// <returns>ODBC Connection Object</returns>
        public static OdbcConnection ODBC_Conn(string dsn, string uid, string pwd)
        {
            // Values are inserted as given. For example, ("sales","sa","x") gives
            // "DSN=sales;UID=sa;PWD=x;".
            string conn_str = string.Format("DSN={0};UID={1};PWD={2};", dsn, uid, pwd);

            return ODBC_Conn(conn_str);
        }//end of func

        /// <summary>
        /// ODBC_Conn
        /// </summary>
        /// <param name="conn_str"> Connection string</param>
        /// <returns>OdbcConnection object</returns>
        public static OdbcConnection ODBC_Conn(string conn_str)
        {
            // Same contract as OLEDB_Conn: null on failure, with lastError set.
            OdbcConnection odbccon = new OdbcConnection();

            try
            {
                odbccon.ConnectionString = conn_str;
                odbccon.Open();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                odbccon = null;
            }

            return odbccon;
        }//end of func

        /// <summary>
        /// ODBC_Close
        /// </summary>
        /// <param name="odbccon">OdbcConnection object</param>
        public static void ODBC_Close(OdbcConnection odbccon)
        {
            // Throws if given the null from a failed ODBC_Conn.
            odbccon.Close();
        }//end of func

        /// <summary>
        /// ODBC_Command
        /// </summary>
        /// <param name="odbccon">OdbcConnection object</param>
        /// <param name="sqlComm">SQL Command</param>
        /// <returns>OdbcDataReader object</returns>
        public static OdbcDataReader ODBC_Command(OdbcConnection odbccon, string sqlComm)
        {
            OdbcCommand ODBC_comm = new OdbcCommand();
            OdbcDataReader ODBC_Reader = null;

            ODBC_comm.CommandText = sqlComm;
            ODBC_comm.Connection = odbccon;
            ODBC_comm.CommandType = System.Data.CommandType.Text;

            try
            {
                ODBC_Reader = ODBC_comm.ExecuteReader();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

            return ODBC_Reader;
        }//end of func

        /// <summary>
        /// SQL_Conn
        /// </summary>
        /// <param name="conn_str"> Connection string</param>
        /// <returns>SqlConnection object</returns>
        public static SqlConnection SQL_Conn(string conn_str)
        {
            // Same contract as OLEDB_Conn: null on failure, with lastError set.
            SqlConnection sqlcon = new SqlConnection();

            try
            {
                sqlcon.ConnectionString = conn_str;
                sqlcon.Open();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                sqlcon = null;
            }

            return sqlcon;
        }//end of func

        /// <summary>
        /// SQL_Close
        /// </summary>
        /// <param name="sqlcon">SqlConnection object</param>
        public static void SQL_Close(SqlConnection sqlcon)
        {
            // Throws if given the null from a failed SQL_Conn.
            sqlcon.Close();
        }//end of func

        /// <summary>
        /// SQL_Command
        /// </summary>
        /// <param name="sqlcon">SqlConnection object</param>
        /// <param name="sqlComm">SQL Command</param>
        /// <returns>SqlDataReader object</returns>
        public static SqlDataReader SQL_Command(SqlConnection sqlcon, string sqlComm)
        {
            SqlCommand SQL_comm = new SqlCommand();
            SqlDataReader SQL_Reader = null;

            SQL_comm.CommandText = sqlComm;
            SQL_comm.Connection = sqlcon;
            SQL_comm.CommandType = System.Data.CommandType.Text;

            try
            {
                SQL_Reader = SQL_comm.ExecuteReader();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

            return SQL_Reader;
        }//end of func

        /// <summary>
        /// MySql_Conn
        /// </summary>
        public static object MySql_Conn(string host,string database,string id, string pw)
        {
            // The connection comes back typed as object, or null on failure. Pass it unchanged to
            // MySql_Command and MySql_Close.
            MySqlConnection conn = null;

            try
            {
                conn = new MySqlConnection(string.Format("Server={0};Database={1};Uid={2};Pwd={3};",host,database,id,pw));
                conn.Open();
            }
            catch(Exception ex)
            {
                lastError = ex.Message;
                return null;
            }

            return conn;
        }//end of func

        /// <summary>
        /// MySql_Close
        /// </summary>
        public static void MySql_Close(object mysql_conn)
        {
            // Only an exact MySqlConnection is closed. Any other object is ignored, and null
            // throws.
            if (mysql_conn.GetType().Equals(typeof(MySqlConnection))) ((MySqlConnection)mysql_conn).Close();
        }//end of func

        /// <summary>
        /// MySql_Command
        /// - if sql is 'SELECT' , it returns array list with selected rows('object')
        /// - if sql is not 'SELECT', it returns array list with number of rows processed
        /// </summary>
        /// <param name="mysql_conn">MySqlConnection object</param>
        /// <param name="sql">SQL Command</param>
        /// <returns>array list(object)</returns>
        public static System.Collections.ArrayList MySql_Command(object mysql_conn,string sql)
        {
            // A wrong type returns null without setting lastError.
            MySqlConnection conn = mysql_conn.GetType().Equals(typeof(MySqlConnection)) ? (MySqlConnection)mysql_conn : null;
            if (conn == null) return null;

            System.Collections.ArrayList list = new System.Collections.ArrayList();

            try
            {
                MySqlCommand comm = new MySqlCommand(sql, conn);
                // Only text starting with "select" after leading whitespace, in any case, takes
                // the reader path. Anything else, such as "SHOW ...", goes to ExecuteNonQuery.
                // That result is a single int with the affected row count.
                if (sql.TrimStart().ToLower().StartsWith("select"))
                {
                    MySqlDataReader rdr = comm.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            // Each row is copied into a new object[], so values outlive the
                            // reader. Database nulls arrive as DBNull.Value.
                            object[] row = new object[rdr.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = rdr[i];
                            list.Add(row);
                        }//end of while
                    }
                    // The reader must be closed before the connection can run another command.
                    rdr.Close();
                }//end of if
                else list.Add(comm.ExecuteNonQuery());
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                // On any error the caller gets null, never a partial list.
                return null;
            }

            return list;
        }//end of func
    }//end of class
}//end of namespace
