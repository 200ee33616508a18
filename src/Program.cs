/*
 * Starts the desktop point-of-sale app. Arranque receives the app description, a factory for the
 * SQLite file in the data folder migrated with Esquema.Migraciones, and the modules to mount;
 * Usuarios runs Ejemplo.Cargar when the call sets 'ejemplo'.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Orion.Escritorio;

namespace OrionPOS;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Version drops any '+' build suffix.
        var app = new AppEscritorio
        {
            Id = "OrionPOS",
            Nombre = "Orion Punto de Venta",
            Version = Application.ProductVersion.Split('+')[0],
            Icono = new Icon(Path.Combine(AppContext.BaseDirectory, "orion-pos.ico")),
            Roles = ["admin", "encargado", "cajero"],
        };
        Arranque.Correr(app,
        () => new BaseDatos(Path.Combine(app.CarpetaDatos, "orionpos.db"), Esquema.Migraciones),
        (db, sesion, _) =>
        [
            new Usuarios(db, sesion, (c, p) => { if (p.Bool("ejemplo")) Ejemplo.Cargar(c, sesion.Nombre); }),
            new ApiPOS(db, sesion),
        ],
        "venta_items");
    }
}
