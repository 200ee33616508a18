using System;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Orion.Escritorio;

/// <summary>First use, sign-in by PIN alone, and the users (prefix usuarios).</summary>
public sealed class Usuarios(BaseDatos db, Sesion sesion, Action<SqliteConnection, Parametros> alIniciar)
    : Modulo("usuarios", db, sesion)
{
    private string Admin => Sesion.Roles[0];

    /// <summary>Whether this is the first use (no users yet) and who is signed in. Needs no session.</summary>
    public object Estado(Parametros p)
    {
        using var c = Db.Abrir();
        return Estado(c);
    }

    private object Estado(SqliteConnection c) => new
    {
        primerUso = c.Escalar("SELECT count(*) FROM usuarios") == 0,
        usuario = Sesion.Id is null ? null : new { id = Sesion.Id, nombre = Sesion.Nombre, rol = Sesion.Rol },
    };

    /// <summary>
    /// Only while there are no users, in one transaction: creates the first one as administrator,
    /// signs them in, then hands the connection and parameters to alIniciar.
    /// </summary>
    public object Iniciar(Parametros p)
    {
        var (nombre, nip) = (p.Texto("nombre"), p.Texto("nip"));
        if (nombre == "" || nip == "") throw Error("Escriba su nombre y un NIP.");
        return Db.Transaccion(c =>
        {
            if (c.Escalar("SELECT count(*) FROM usuarios") > 0) throw Error("Ya hay usuarios: entre con su NIP.");
            Sesion.Entrar(c.Insertar("INSERT INTO usuarios (nombre, rol, nip) VALUES ($1,$2,$3)", nombre, Admin, Seguridad.Hash(nip)), nombre, Admin);
            try
            {
                Bitacora(c, "primer uso");
                alIniciar(c, p);
            }
            catch
            {
                Sesion.Salir(); // la transacción se deshace
                throw;
            }
            return Estado(c);
        });
    }

    public object Entrar(Parametros p)
    {
        using var c = Db.Abrir();
        var u = c.Filas("SELECT * FROM usuarios WHERE activo = 1 AND nip = $1", Seguridad.Hash(p.Texto("nip"))).FirstOrDefault()
            ?? throw Error("NIP incorrecto.");
        Sesion.Entrar((long)u["id"]!, (string)u["nombre"]!, (string)u["rol"]!);
        Bitacora(c, "entrada");
        return Estado(c);
    }

    public object Salir(Parametros p)
    {
        Sesion.Salir();
        return Estado(p);
    }

    public object Listar(Parametros p)
    {
        Sesion.Exigir(Admin);
        using var c = Db.Abrir();
        return c.Filas("SELECT id, nombre, rol, activo, creado FROM usuarios ORDER BY nombre");
    }

    /// <summary>Creates a user or edits one by id. A PIN may not repeat another active user's.</summary>
    public object Guardar(Parametros p)
    {
        Sesion.Exigir(Admin);
        var (id, nombre, rol, nip) = (p.Entero("id"), p.Texto("nombre"), p.Texto("rol"), p.Texto("nip"));
        if (!Sesion.Roles.Contains(rol)) throw Error($"Rol desconocido: {rol}.");
        if (id is null && nip == "") throw Error("Un usuario nuevo necesita NIP.");
        var hash = nip == "" ? null : Seguridad.Hash(nip);
        return Db.Transaccion(c =>
        {
            if (c.Escalar("SELECT count(*) FROM usuarios WHERE activo = 1 AND nip = $1 AND id IS NOT $2", hash, id) > 0)
                throw Error("Ese NIP ya es de otro usuario.");
            object?[] datos = [nombre, rol, hash, p.Bool("activo", true), id];
            if (id is null) id = c.Insertar("INSERT INTO usuarios (nombre, rol, nip, activo) VALUES ($1,$2,$3,$4)", datos);
            else c.Ejecutar("UPDATE usuarios SET nombre = $1, rol = $2, nip = coalesce($3, nip), activo = $4 WHERE id = $5", datos);
            Bitacora(c, "usuario guardado", $"{id} {nombre} ({rol})");
            return new { id };
        });
    }
}
