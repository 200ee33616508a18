using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace Orion.Escritorio;

/// <summary>
/// A module of calls. Its calls are its public methods that take one <see cref="Parametros"/>,
/// named prefix.method in lower case, such as pos.vender.
/// </summary>
public abstract class Modulo(string prefijo, BaseDatos db, Sesion sesion)
{
    public string Prefijo { get; } = prefijo;
    protected BaseDatos Db { get; } = db;
    protected Sesion Sesion { get; } = sesion;

    /// <summary>Writes a bitacora row under the signed-in user's name.</summary>
    protected void Bitacora(SqliteConnection c, string accion, string detalle = "") =>
        c.Ejecutar("INSERT INTO bitacora (usuario, accion, detalle) VALUES ($1,$2,$3)", Sesion.Nombre, accion, detalle);

    protected static Exception Error(string mensaje) => new InvalidOperationException(mensaje);

    private static IEnumerable<(string Nombre, Modulo Modulo, MethodInfo Metodo)> Todas(IEnumerable<Modulo> modulos) =>
        from m in modulos
        from x in m.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
        let a = x.GetParameters()
        where a.Length == 1 && a[0].ParameterType == typeof(Parametros)
        select ($"{m.Prefijo}.{x.Name.ToLowerInvariant()}", m, x);

    public static IEnumerable<string> Llamadas(IEnumerable<Modulo> modulos) => Todas(modulos).Select(l => l.Nombre);

    /// <summary>Runs the call named, such as "pos.vender", with its JSON parameters ("{}" when empty).</summary>
    public static object? Llamar(IEnumerable<Modulo> modulos, string llamada, string json)
    {
        var (_, modulo, metodo) = Todas(modulos).FirstOrDefault(l => l.Nombre == llamada.Trim());
        if (metodo is null) throw new InvalidOperationException($"Llamada desconocida: {llamada}.");
        var p = new Parametros(JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json));
        try
        {
            return metodo.Invoke(modulo, [p]);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
            throw;
        }
    }
}

/// <summary>A call's JSON object. Absent values read as false, "", null or an empty list.</summary>
public sealed class Parametros(JObject o)
{
    public bool Bool(string nombre, bool siFalta = false) => (bool?)o[nombre] ?? siFalta;
    public string Texto(string nombre) => (string?)o[nombre] ?? "";
    public long? Entero(string nombre) => (long?)o[nombre];
    public decimal? Decimal(string nombre) => (decimal?)o[nombre];
    public List<Parametros> Lista(string nombre) =>
        (o[nombre] as JArray)?.OfType<JObject>().Select(x => new Parametros(x)).ToList() ?? [];
}
