/*
 * Tests that build the app with three roles on a temporary file and drive it only through
 * Modulo.Llamar, as the window does. Each test starts from first use; Iniciar creates Ana, PIN
 * 1234, as the administrator and can load the sample data. Helpers turn results into JSON tokens,
 * and No expects the call to be refused with InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Orion.Escritorio;
using Xunit;

namespace OrionPOS.Tests;

/// <summary>The app joined as Program.cs joins it, on a new file, driven through the dispatcher.</summary>
public class Pruebas
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own database file.
    /// </summary>
    private readonly string ruta = Path.GetTempFileName();
    private Modulo[] modulos;

    public Pruebas() => modulos = Abrir();

    /// <summary>
    /// Calling this again opens the same file with a new, signed-out Sesion. venta_items is hidden
    /// from Datos, and the sample is loaded only when the ejemplo parameter is true.
    /// </summary>
    private Modulo[] Abrir() => Arranque.Crear(new AppEscritorio { Roles = ["admin", "encargado", "cajero"] },
        () => new BaseDatos(ruta, Esquema.Migraciones),
        (db, sesion, _) => [new Usuarios(db, sesion, (c, p) => { if (p.Bool("ejemplo")) Ejemplo.Cargar(c, sesion.Nombre); }), new ApiPOS(db, sesion)],
        "venta_items").Modulos;

    // Json.NET acepta comillas simples.
    private JToken L(string llamada, string json = "{}") => JToken.FromObject(Modulo.Llamar(modulos, llamada, json)!);
    /// <summary>
    /// Llamar rethrows the method's own exception, so errors from Error and Exigir both match.
    /// </summary>
    private void No(string llamada, string json = "{}") => Assert.Throws<InvalidOperationException>(() => L(llamada, json));
    private JToken Iniciar(string ejemplo) => L("usuarios.iniciar", "{nombre:'Ana', nip:'1234', ejemplo:" + ejemplo + "}");
    /// <summary>
    /// The first product whose name contains the text or whose code equals it.
    /// </summary>
    private JToken Producto(string texto) => L("pos.productos", $"{{texto:'{texto}'}}")[0]!;

    [Fact]
    public void ShellReopensHidesTablesAndRefuses()
    {
        // An unknown call and a call made without a session are both refused.
        No("usuarios.nada");
        No("pos.productos");
        Iniciar("false");
        // Reopening signs everyone out but keeps the data, so this is no longer first use.
        modulos = Abrir();
        Assert.False((bool)L("usuarios.estado")["primerUso"]!);
        L("usuarios.entrar", "{nip:'1234'}");
        var tablas = L("datos.tablas").Values<string>().ToList();
        Assert.Contains("ventas", tablas);
        Assert.DoesNotContain("venta_items", tablas);
        Assert.DoesNotContain("usuarios", tablas);
        // A hidden table cannot be read even by the administrator.
        No("datos.tabla", "{nombre:'venta_items'}");
    }

    [Fact]
    public void FirstUseLoadsSampleAndRolesAreChecked()
    {
        No("usuarios.iniciar", "{nombre:'Ana'}");
        Assert.Equal("Ana", Iniciar("true")["usuario"]!["nombre"]);
        Assert.Equal(42, L("pos.productos").Count());
        No("usuarios.iniciar", "{nombre:'Otro', nip:'9'}");
        No("usuarios.entrar", "{nip:'9999'}");
        // The sample data includes a user with PIN 0000 and the cajero role.
        Assert.Equal("cajero", L("usuarios.entrar", "{nip:'0000'}")["usuario"]!["rol"]);
        // A cajero is refused both administrator and management calls.
        No("usuarios.guardar", "{nombre:'Beto', rol:'cajero', nip:'5'}");
        No("pos.cancelar", "{folio:1}");
    }

    [Fact]
    public void GuardarChecksRoleAndPin()
    {
        Iniciar("false");
        No("usuarios.guardar", "{nombre:'Beto', rol:'jefe', nip:'5'}");
        // 1234 is already Ana's PIN.
        No("usuarios.guardar", "{nombre:'Beto', rol:'cajero', nip:'1234'}");
        No("usuarios.guardar", "{nombre:'Beto', rol:'cajero'}");
        var id = L("usuarios.guardar", "{nombre:'Beto', rol:'cajero', nip:'5'}")["id"];
        // Editing without a PIN keeps the stored hash, because the UPDATE coalesces it.
        L("usuarios.guardar", $"{{id:{id}, nombre:'Beto', rol:'encargado'}}");
        Assert.Null(L("usuarios.listar")[0]!["nip"]);
        Assert.Equal("encargado", L("usuarios.entrar", "{nip:'5'}")["usuario"]!["rol"]);
    }

    /// <summary>
    /// After a two-line cash sale, checks the total, change and VAT, the stock left, and the last
    /// movement.
    /// </summary>
    [Fact]
    public void SaleAndCancelMoveStock()
    {
        Iniciar("true");
        var venta = L("pos.vender", "{items:[{producto:'7501055310883', cantidad:2}, {producto:" + Producto("Jitomate")["id"] +
            ", cantidad:1.25}], metodo:'efectivo', recibido:10000}");
        var folio = (long)venta["folio"]!;
        Assert.Equal((7500, 2500, 552), ((long)venta["total"]!, (long)venta["cambio"]!, (long)L("pos.venta", $"{{folio:{folio}}}")["iva"]!));
        Assert.Equal((70, 12.95), ((double)Producto("7501055310883")["existencias"]!, (double)Producto("Jitomate")["existencias"]!));
        var mov = L("datos.tabla", "{nombre:'movimientos'}")[0]!;
        Assert.Equal(("venta", -1.25, 12.95, $"{folio}"), ((string)mov["tipo"]!, (double)mov["cantidad"]!, (double)mov["existencia"]!, (string)mov["referencia"]!));
        // A cash payment of 1 is short, so the whole sale rolls back.
        No("pos.vender", "{items:[{producto:1, cantidad:1}], metodo:'efectivo', recibido:1}");
        No("pos.vender", "{items:[], metodo:'tarjeta'}");
        L("pos.cancelar", $"{{folio:{folio}}}");
        // Cancelling puts back the 2 units sold: 70 + 2.
        Assert.Equal(72, (double)Producto("7501055310883")["existencias"]!);
        No("pos.cancelar", $"{{folio:{folio}}}");
    }

    [Fact]
    public void ProductInventoryCashAndCut()
    {
        Iniciar("false");
        // An empty code is stored as NULL, and Varios is created as a new category.
        var id = L("pos.producto", "{codigo:'', nombre:'Vela', categoria:'Varios', unidad:'pza', precio:1000, costo:600, iva:16, minimo:5, existencias:8}")["id"];
        Assert.Equal("Varios", Producto("Vela")["categoria"]);
        Assert.Equal("inicial", L("datos.tabla", "{nombre:'movimientos'}")[0]!["tipo"]);
        // Stock 8 is above the minimum of 5, so nothing is missing yet.
        Assert.Empty(L("pos.productos", "{faltantes:true}"));
        string Inventario(string tipo, int cantidad) => $"{L("pos.inventario", $"{{producto:{id}, tipo:'{tipo}', cantidad:{cantidad}, costo:600}}")["existencias"]}";
        // 8 + 2 = 10, then 10 − 1 = 9, then a count of 5 moves −4.
        Assert.Equal(("10", "9", "5"), (Inventario("entrada", 2), Inventario("merma", 1), Inventario("ajuste", 5)));
        Assert.Equal("Vela", L("pos.productos", "{faltantes:true}")[0]!["nombre"]);
        L("pos.caja", "{tipo:'fondo', monto:50000}");
        L("pos.caja", "{tipo:'retiro', monto:2000}");
        No("pos.caja", "{tipo:'retiro', monto:-5}");
        L("pos.vender", $"{{items:[{{producto:{id}, cantidad:3}}], metodo:'efectivo', recibido:3000}}");
        L("pos.vender", $"{{items:[{{producto:{id}, cantidad:1}}], metodo:'tarjeta'}}");
        var corte = L("pos.corte");
        // 4 units sold at 1000 with cost 600 give a profit of 1600, and the cash expected is 50000
        // − 2000 + 3000 = 51000.
        Assert.Equal((2, 4000, 1600, 1000, 51000), ((long)corte["ventas"]!, (long)corte["total"]!, (long)corte["utilidad"]!, (long)corte["tarjeta"]!, (long)corte["esperado"]!));
    }
}
