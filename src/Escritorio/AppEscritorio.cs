using System;
using System.Drawing;
using System.IO;

namespace Orion.Escritorio;

/// <summary>The app the shell runs. Its first role is the administrator's.</summary>
public sealed class AppEscritorio
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Version { get; set; } = "";
    public Icon? Icono { get; set; }
    public string[] Roles { get; set; } = [];

    /// <summary>The user's local application-data folder plus <see cref="Id"/>, created when read.</summary>
    public string CarpetaDatos => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Id)).FullName;
}
