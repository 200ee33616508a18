using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Orion.Escritorio;

/// <summary>The signed-in user, if any, and the app's roles.</summary>
public sealed class Sesion(string[] roles)
{
    public string[] Roles { get; } = roles;
    public long? Id { get; private set; }
    public string Nombre { get; private set; } = "";
    public string Rol { get; private set; } = "";

    public void Entrar(long id, string nombre, string rol) => (Id, Nombre, Rol) = (id, nombre, rol);

    public void Salir() => (Id, Nombre, Rol) = (null, "", "");

    /// <summary>Fails unless a user is signed in and, where roles are named, holds one of them.</summary>
    public void Exigir(params string[] roles)
    {
        if (Id is null) throw new InvalidOperationException("Inicie sesión con su NIP.");
        if (roles.Length > 0 && !roles.Contains(Rol))
            throw new InvalidOperationException($"Esta llamada es solo para: {string.Join(", ", roles)}.");
    }
}

public static class Seguridad
{
    /// <summary>SHA-256 of the PIN as hex; usuarios.nip stores only this.</summary>
    public static string Hash(string nip)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(nip)).Select(b => b.ToString("x2")));
    }
}
