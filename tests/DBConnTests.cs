/*
 * Checks DBConn's three connection paths against one users table. xUnit builds a new instance for
 * each test, so the constructor drops and refills the table before every test, and each test
 * starts from the rows (1, kim) and (2, lee), whatever earlier tests changed. The MySQL path
 * returns rows as an ArrayList. The ODBC and SQL Server paths return an IDataReader, which Names
 * reads out. The last test checks that a failed connection gives null and leaves a reason in
 * GetLastError.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using LorneTor.Utils;
using Xunit;

// against the MariaDB test database that test.sh starts, by MySQL, ODBC and the SQL Server stand-in
public class DBConnTests
{
    const string Host = "127.0.0.1", Database = "proofs_test", User = "proofs", Password = "proofs_pw";
    object MySql;

    public DBConnTests()
    {
        MySql = DBConn.MySql_Conn(Host, Database, User, Password);
        Assert.NotNull(MySql);
        DBConn.MySql_Command(MySql, "DROP TABLE IF EXISTS users");
        DBConn.MySql_Command(MySql, "CREATE TABLE users (id INT, name VARCHAR(20))");
        // For a statement that returns no rows, element 0 of the returned list must be the
        // affected-row count: 2 for this two-row INSERT.
        Assert.Equal(2, DBConn.MySql_Command(MySql, "INSERT INTO users VALUES (1, 'kim'), (2, 'lee')")[0]);
    }

    /// <summary>
    /// Turns each row into "id:name" from columns 0 and 1 and closes the reader afterwards, so the
    /// connection can run the next command.
    /// </summary>
    static List<string> Names(IDataReader reader)
    {
        List<string> names = new List<string>();
        Assert.NotNull(reader);
        while (reader.Read()) names.Add(reader[0] + ":" + reader[1]);
        reader.Close();
        return names;
    }

    [Fact]
    public void MySql_Selects_Rows()
    {
        ArrayList rows = DBConn.MySql_Command(MySql, "SELECT id, name FROM users ORDER BY id");
        Assert.Equal(2, rows.Count);
        // For a SELECT, each list element is an object[] of column values in column order; with
        // ORDER BY id, index 1 is the row (2, "lee").
        Assert.Equal(new object[] { 2, "lee" }, (object[])rows[1]);
        Assert.Equal(1, DBConn.MySql_Command(MySql, "UPDATE users SET name = 'park' WHERE id = 1")[0]);
        DBConn.MySql_Close(MySql);
    }

    [Fact]
    public void ODBC_By_DSN_And_By_Connection_String()
    {
        // The three-argument form takes a DSN name, passed here as the database name; the next
        // connection passes a full driver string instead.
        var by_dsn = DBConn.ODBC_Conn(Database, User, Password);
        Assert.Equal(new[] { "1:kim", "2:lee" }, Names(DBConn.ODBC_Command(by_dsn, "SELECT id, name FROM users ORDER BY id")));
        DBConn.ODBC_Close(by_dsn);

        var by_str = DBConn.ODBC_Conn("Driver=MariaDB Unicode;Server=127.0.0.1;Database=proofs_test;Uid=proofs;Pwd=proofs_pw;");
        Assert.Equal(new[] { "2:lee" }, Names(DBConn.ODBC_Command(by_str, "SELECT id, name FROM users WHERE id = 2")));
        DBConn.ODBC_Close(by_str);
    }

    [Fact]
    public void SQL_Server_Stand_In_Returns_Rows()
    {
        // The "host,port" form points SqlClient at port 14330, where TdsServer must be listening
        // on this database.
        var sql = DBConn.SQL_Conn("Server=127.0.0.1,14330;Database=proofs_test;User Id=proofs;Password=proofs_pw;");
        Assert.NotNull(sql);
        Assert.Equal(new[] { "1:kim", "2:lee" }, Names(DBConn.SQL_Command(sql, "SELECT id, name FROM users ORDER BY id")));
        DBConn.SQL_Close(sql);
    }

    [Fact]
    public void Refused_Connection_Gives_Null_And_The_Reason()
    {
        // Nothing listens on port 1, so the connection is refused. Connect Timeout=3 bounds the
        // wait, and Pooling=false keeps the attempt from being served by a pooled connection.
        Assert.Null(DBConn.SQL_Conn("Server=127.0.0.1,1;User Id=x;Password=y;Connect Timeout=3;Pooling=false"));
        Assert.NotEqual("", DBConn.GetLastError());
    }
}
