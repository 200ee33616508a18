/*
 * Builds an app from its parts and runs it as a minimal call-testing window. Crear makes the
 * database, a Sesion for the app's roles, and the app's modules with Datos appended. Correr then
 * shows a combo of every call name, a JSON box and a result box, and dispatches each click through
 * Modulo.Llamar.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Orion.Escritorio;

/// <summary>Starts an app: its base, the session, its modules plus Datos, and the main window.</summary>
public static class Arranque
{
    /// <summary>
    /// Has no user interface, so tests can build the same modules without a window.
    /// </summary>
    public static (Sesion Sesion, Modulo[] Modulos) Crear(AppEscritorio app, Func<BaseDatos> crearBase,
        Func<BaseDatos, Sesion, AppEscritorio, Modulo[]> crearModulos, params string[] ocultas)
    {
        var db = crearBase();
        var sesion = new Sesion(app.Roles);
        // Datos comes after the app's own modules and receives the table names to hide.
        return (sesion, [.. crearModulos(db, sesion, app), new Datos(db, sesion, ocultas)]);
    }

    public static void Correr(AppEscritorio app, Func<BaseDatos> crearBase,
        Func<BaseDatos, Sesion, AppEscritorio, Modulo[]> crearModulos, params string[] ocultas)
    {
        var (sesion, modulos) = Crear(app, crearBase, crearModulos, ocultas);
        Application.EnableVisualStyles();
        var llamada = new ComboBox { Dock = DockStyle.Top, TabIndex = 0 };
        llamada.Items.AddRange(Modulo.Llamadas(modulos).ToArray<object>());
        var parametros = new TextBox { Dock = DockStyle.Top, Multiline = true, Height = 90, Text = "{}", TabIndex = 1 };
        var llamar = new Button { Dock = DockStyle.Top, Text = "Llamar", TabIndex = 2 };
        var resultado = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        var ventana = new Form { Icon = app.Icono, Width = 800, Height = 600, AcceptButton = llamar };
        // Lo último que se agrega se acomoda primero.
        ventana.Controls.AddRange([resultado, llamar, parametros, llamada]);

        // Shows the result as indented JSON, or the exception's message. The title is refreshed
        // after every call because a call may sign a user in or out.
        void Mostrar(string nombre, string json)
        {
            try
            {
                resultado.Text = JsonConvert.SerializeObject(Modulo.Llamar(modulos, nombre, json), Formatting.Indented);
            }
            catch (Exception e)
            {
                resultado.Text = e.Message;
            }
            ventana.Text = $"{app.Nombre} {app.Version} - {(sesion.Id is null ? "sin sesión" : sesion.Nombre)}";
        }
        llamar.Click += (_, _) => Mostrar(llamada.Text, parametros.Text);
        // The first call reports the session state; if no module answers usuarios.estado, its
        // error message is shown instead.
        Mostrar("usuarios.estado", "{}");
        Application.Run(ventana);
    }
}
