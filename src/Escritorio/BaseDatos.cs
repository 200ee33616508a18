using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Orion.Escritorio;

/// <summary>
/// The app's SQLite file, with foreign keys on. Each migration not applied yet runs once, in
/// order; PRAGMA user_version counts those already applied.
/// </summary>
public sealed class BaseDatos
{
    private readonly string cadena;

    public BaseDatos(string ruta, string[] migraciones)
    {
        cadena = new SqliteConnectionStringBuilder { DataSource = ruta, ForeignKeys = true }.ToString();
        for (var i = Transaccion(c => (int)c.Escalar("PRAGMA user_version")!); i < migraciones.Length; i++)
            Transaccion(c => c.Ejecutar(migraciones[i] + $";PRAGMA user_version = {i + 1}"));
    }

    public SqliteConnection Abrir()
    {
        var c = new SqliteConnection(cadena);
        c.Open();
        return c;
    }

    /// <summary>Runs work in one transaction, begun in SQL so that commands need no SqliteTransaction.</summary>
    public T Transaccion<T>(Func<SqliteConnection, T> trabajo)
    {
        using var c = Abrir();
        c.Ejecutar("BEGIN");
        try
        {
            var r = trabajo(c);
            c.Ejecutar("COMMIT");
            return r;
        }
        catch
        {
            c.Ejecutar("ROLLBACK");
            throw;
        }
    }
}

/// <summary>SQL with arguments bound positionally to $1, $2, …; null binds as NULL.</summary>
public static class Sql
{
    private static SqliteCommand Comando(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>The first column of the first row.</summary>
    public static long? Escalar(this SqliteConnection c, string sql, params object?[] args)
    {
        using var cmd = Comando(c, sql, args);
        return cmd.ExecuteScalar() is { } v and not DBNull ? Convert.ToInt64(v) : null;
    }

    public static long Insertar(this SqliteConnection c, string sql, params object?[] args)
    {
        c.Ejecutar(sql, args);
        return c.Escalar("SELECT last_insert_rowid()")!.Value;
    }

    public static int Ejecutar(this SqliteConnection c, string sql, params object?[] args)
    {
        using var cmd = Comando(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    public static List<Dictionary<string, object?>> Filas(this SqliteConnection c, string sql, params object?[] args)
    {
        using var cmd = Comando(c, sql, args);
        using var r = cmd.ExecuteReader();
        var filas = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var fila = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) fila[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            filas.Add(fila);
        }
        return filas;
    }
}
