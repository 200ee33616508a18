using System.Collections.Generic;
using System.Linq;

namespace Orion.Escritorio;

/// <summary>
/// Read-only look at the schema's tables for the administrator (prefix datos). usuarios and the
/// tables the app hides are not listed, and only listed tables can be read.
/// </summary>
public sealed class Datos(BaseDatos db, Sesion sesion, string[] ocultas) : Modulo("datos", db, sesion)
{
    public List<string> Tablas(Parametros p)
    {
        Sesion.Exigir(Sesion.Roles[0]);
        using var c = Db.Abrir();
        return c.Filas("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name")
            .Select(f => (string)f["name"]!).Where(n => n != "usuarios" && !ocultas.Contains(n)).ToList();
    }

    /// <summary>One listed table's rows, newest first.</summary>
    public object Tabla(Parametros p)
    {
        var nombre = p.Texto("nombre");
        if (!Tablas(p).Contains(nombre)) throw Error($"No se puede leer la tabla {nombre}.");
        using var c = Db.Abrir();
        return c.Filas($"SELECT * FROM \"{nombre}\" ORDER BY rowid DESC");
    }
}
