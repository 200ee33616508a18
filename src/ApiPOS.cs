/*
 * Point-of-sale calls over the app's SQLite base: product search and upkeep, sales, cancellations,
 * inventory moves, cash-drawer entries and the day's cut. Each call first checks the session
 * through Sesion.Exigir, and Producto, Cancelar and Inventario also need a management role. Calls
 * that write several rows run inside Db.Transaccion, so an Error thrown halfway rolls the whole
 * call back. Every stock change in this class goes through Mover, which updates
 * productos.existencias and appends a movimientos row holding the stock after the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Orion.Escritorio;

namespace OrionPOS;

/// <summary>The point-of-sale calls (prefix pos). Stock changes only through movements.</summary>
internal sealed class ApiPOS(BaseDatos db, Sesion sesion) : Modulo("pos", db, sesion)
{
    /// <summary>
    /// Roles allowed to edit products, cancel sales and move inventory.
    /// </summary>
    private static readonly string[] Gestion = ["admin", "encargado"];
    /// <summary>
    /// Vender accepts only these payment methods, and Corte sums one total per method; only
    /// efectivo reads recibido.
    /// </summary>
    private static readonly string[] Metodos = ["efectivo", "tarjeta", "transferencia"];
    /// <summary>
    /// Caja accepts only these entry types, and Corte combines their daily sums into esperado.
    /// </summary>
    private static readonly string[] TiposCaja = ["fondo", "entrada", "retiro"];

    /// <summary>Active products by name or code; faltantes keeps those at or below their minimum.</summary>
    public object Productos(Parametros p)
    {
        Sesion.Exigir();
        using var c = Db.Abrir();
        // An empty texto still matches every name because LIKE '%%' matches any non-null name, and
        // texto also matches an exact code; when faltantes is false, $2 = 0 turns the stock filter
        // off.
        return c.Filas("SELECT p.*, k.nombre AS categoria FROM productos p LEFT JOIN categorias k ON k.id = categoria_id " +
            "WHERE activo = 1 AND (p.nombre LIKE '%' || $1 || '%' OR codigo = $1) AND ($2 = 0 OR existencias <= minimo) " +
            "ORDER BY p.nombre", p.Texto("texto"), p.Bool("faltantes"));
    }

    /// <summary>Creates a product with an inicial movement, or edits one by id and leaves its stock alone.</summary>
    public object Producto(Parametros p)
    {
        Sesion.Exigir(Gestion);
        return Db.Transaccion(c =>
        {
            // A null id means create; otherwise the product with that id is edited.
            var (id, categoria) = (p.Entero("id"), p.Texto("categoria"));
            // Un código vacío va como NULL: la columna es UNIQUE.
            object?[] datos = [p.Texto("codigo") is { Length: > 0 } s ? s : null, p.Texto("nombre"), categoria == "" ? null :
                c.Escalar("SELECT id FROM categorias WHERE nombre = $1", categoria) ?? c.Insertar("INSERT INTO categorias (nombre) VALUES ($1)", categoria),
                p.Texto("unidad"), p.Entero("precio"), p.Entero("costo"), p.Entero("iva"), p.Decimal("minimo"), p.Bool("activo", true), id];
            // On create, the new rowid is assigned to id inside the call, and the starting stock
            // (0 if absent) is written by Mover as an inicial movement. The INSERT uses only $1 to
            // $9 of datos, and the edit path's UPDATE never touches existencias.
            if (id is null)
                Mover(c, id = c.Insertar("INSERT INTO productos (codigo, nombre, categoria_id, unidad, precio, costo, iva, minimo, activo) " +
                    "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9)", datos), "inicial", p.Decimal("existencias") ?? 0, p.Entero("costo"), "", "Existencia inicial");
            else
                c.Ejecutar("UPDATE productos SET codigo = $1, nombre = $2, categoria_id = $3, unidad = $4, precio = $5, costo = $6, iva = $7, " +
                    "minimo = $8, activo = $9, actualizado = datetime('now','localtime') WHERE id = $10", datos);
            return new { id };
        });
    }

    /// <summary>Sells items under the next folio. A line's VAT is the part already inside its amount.</summary>
    public object Vender(Parametros p)
    {
        Sesion.Exigir();
        var (items, metodo, descuento) = (p.Lista("items"), p.Texto("metodo"), p.Entero("descuento") ?? 0);
        if (items.Count == 0) throw Error("La venta no tiene productos.");
        if (!Metodos.Contains(metodo)) throw Error($"Método de pago desconocido: {metodo}.");
        return Db.Transaccion(c =>
        {
            // The folio is one more than the highest stored, or 1 for the first sale. It is read
            // inside the same transaction that inserts it.
            var folio = c.Escalar("SELECT coalesce(max(folio), 0) + 1 FROM ventas");
            var lineas = items.Select(i =>
            {
                // Buscar takes an id or a code; an unknown product throws and rolls the sale back.
                var pr = Buscar(c, i.Texto("producto"));
                var (cantidad, iva) = (i.Decimal("cantidad") ?? 0, (long)pr["iva"]!);
                // Price times quantity, rounded to a whole amount; Math.Round on a decimal rounds
                // halves to even. For example, 2000 × 1.25 gives 2500.
                var importe = (long)Math.Round((long)pr["precio"]! * cantidad);
                // The VAT is the part of the amount already inside it, not added on top: with
                // importe 1160 and iva 16, 1160 × 100 / 116 = 1000, so the line's VAT is 160.
                return (pr, cantidad, importe, iva: iva == 0 ? 0 : importe - (long)Math.Round(importe * 100m / (100 + iva)));
            }).ToList();
            var subtotal = lineas.Sum(l => l.importe);
            var total = subtotal - descuento;
            // Card and transfer sales record recibido as the total, so their change is 0.
            var recibido = metodo == "efectivo" ? p.Entero("recibido") ?? 0 : total;
            // For a cash sale of 7500 with 10000 received, this passes and the change is 2500.
            if (recibido < total) throw Error($"Efectivo insuficiente: el total es {total}.");
            var venta = c.Insertar(
                "INSERT INTO ventas (folio, usuario, cliente, subtotal, descuento, total, iva, metodo, recibido, cambio, referencia) " +
                "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11)", folio, Sesion.Nombre, p.Texto("cliente"), subtotal, descuento,
                total, lineas.Sum(l => l.iva), metodo, recibido, recibido - total, p.Texto("referencia"));
            foreach (var (pr, cantidad, importe, _) in lineas)
            {
                // Each line copies the product's code, name, unit, price and cost at the time of
                // sale, so later product edits do not alter past sales.
                c.Ejecutar("INSERT INTO venta_items (venta_id, producto_id, codigo, nombre, unidad, cantidad, precio, costo, importe) " +
                    "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9)", venta, pr["id"], pr["codigo"], pr["nombre"], pr["unidad"], cantidad,
                    pr["precio"], pr["costo"], importe);
                // The sale takes stock away as a negative movement whose reference is the folio.
                Mover(c, pr["id"], "venta", -cantidad, pr["costo"], $"{folio}", "");
            }
            return new { folio, total, cambio = recibido - total };
        });
    }

    /// <summary>
    /// Reads a sale by folio whatever its state and attaches its lines under items, in insertion
    /// order.
    /// </summary>
    public object Venta(Parametros p)
    {
        Sesion.Exigir();
        using var c = Db.Abrir();
        var venta = c.Filas("SELECT * FROM ventas WHERE folio = $1", p.Entero("folio")).FirstOrDefault()
            ?? throw Error($"No existe la venta {p.Entero("folio")}.");
        venta["items"] = c.Filas("SELECT * FROM venta_items WHERE venta_id = $1 ORDER BY id", venta["id"]);
        return venta;
    }

    /// <summary>Cancels a paid sale and puts each line's quantity back into stock.</summary>
    public object Cancelar(Parametros p)
    {
        Sesion.Exigir(Gestion);
        var (folio, motivo) = (p.Entero("folio"), p.Texto("motivo"));
        return Db.Transaccion(c =>
        {
            // Only a paid sale qualifies, so cancelling the same folio a second time throws.
            var venta = c.Escalar("SELECT id FROM ventas WHERE folio = $1 AND estado = 'pagada'", folio)
                ?? throw Error($"No hay venta pagada con folio {folio}.");
            c.Ejecutar("UPDATE ventas SET estado = 'cancelada', cancelada_por = $2, cancelada_fecha = datetime('now','localtime'), " +
                "cancelada_motivo = $3 WHERE id = $1", venta, Sesion.Nombre, motivo);
            // Lines whose producto_id is NULL are skipped; the others put back their quantity at
            // the cost recorded on the line.
            foreach (var l in c.Filas("SELECT * FROM venta_items WHERE venta_id = $1 AND producto_id IS NOT NULL", venta))
                Mover(c, l["producto_id"], "cancelacion", Convert.ToDecimal(l["cantidad"]), l["costo"], $"{folio}", motivo);
            // The log row is written in the same transaction, so it rolls back with the
            // cancellation.
            Bitacora(c, "venta cancelada", $"Folio {folio}: {motivo}");
            return new { folio };
        });
    }

    /// <summary>entrada adds (and, with costo, sets the cost), merma takes away, ajuste sets the counted stock.</summary>
    public object Inventario(Parametros p)
    {
        Sesion.Exigir(Gestion);
        var (tipo, cantidad, costo) = (p.Texto("tipo"), p.Decimal("cantidad") ?? 0, p.Entero("costo"));
        return Db.Transaccion(c =>
        {
            var pr = Buscar(c, p.Texto("producto"));
            // The movement is always a change, not a level: ajuste turns a counted stock into one,
            // so a stock of 9 counted as 5 gives −4.
            var movimiento = tipo switch
            {
                "entrada" => cantidad,
                "merma" => -cantidad,
                "ajuste" => cantidad - Convert.ToDecimal(pr["existencias"]),
                _ => throw Error($"Tipo de movimiento desconocido: {tipo}."),
            };
            // Only an entrada that brings a cost updates the product's cost.
            if (tipo == "entrada" && costo is not null) c.Ejecutar("UPDATE productos SET costo = $2 WHERE id = $1", pr["id"], costo);
            // The movement records the given cost or, without one, the product's current cost; the
            // result is the stock after the move.
            return new { existencias = Mover(c, pr["id"], tipo, movimiento, costo ?? pr["costo"], "", p.Texto("nota")) };
        });
    }

    /// <summary>
    /// Any signed-in user may record a cash-drawer entry; it is a single insert, so no transaction
    /// is used.
    /// </summary>
    public object Caja(Parametros p)
    {
        Sesion.Exigir();
        var (tipo, monto) = (p.Texto("tipo"), p.Entero("monto") ?? 0);
        if (!TiposCaja.Contains(tipo) || monto <= 0) throw Error("Use fondo, entrada o retiro con un monto positivo.");
        using var c = Db.Abrir();
        return new { id = c.Insertar("INSERT INTO caja (tipo, monto, motivo, usuario) VALUES ($1,$2,$3,$4)", tipo, monto, p.Texto("motivo"), Sesion.Nombre) };
    }

    /// <summary>The day's cut; the cash expected is fondo + entrada − retiro + efectivo.</summary>
    public object Corte(Parametros p)
    {
        Sesion.Exigir();
        // Defaults to today in yyyy-MM-dd, the form SQLite's date() returns.
        var fecha = p.Texto("fecha") is { Length: > 0 } f ? f : DateTime.Today.ToString("yyyy-MM-dd");
        using var c = Db.Abrir();
        // columna, tabla and donde are put into the SQL text, and here they come only from
        // constants in this method and the static arrays; fecha is bound as $1. Escalar turns each
        // sum into a whole number.
        long Suma(string columna, string tabla, string donde) =>
            c.Escalar($"SELECT coalesce(sum({columna}), 0) FROM {tabla} WHERE {donde} AND date(fecha) = $1", fecha)!.Value;
        const string Pagada = "estado = 'pagada'";
        var corte = new Dictionary<string, object>
        {
            ["fecha"] = fecha, ["ventas"] = Suma("1", "ventas", Pagada), ["total"] = Suma("total", "ventas", Pagada),
            ["iva"] = Suma("iva", "ventas", Pagada), ["canceladas"] = Suma("1", "ventas", "estado = 'cancelada'"),
            ["utilidad"] = Suma("importe - costo * cantidad", "venta_items JOIN ventas ON ventas.id = venta_id", Pagada),
        };
        foreach (var m in Metodos) corte[m] = Suma("total", "ventas", $"{Pagada} AND metodo = '{m}'");
        foreach (var t in TiposCaja) corte[t] = Suma("monto", "caja", $"tipo = '{t}'");
        // For example, fondo 50000 + entrada 0 − retiro 2000 + cash sales 3000 gives 51000.
        corte["esperado"] = (long)corte["fondo"] + (long)corte["entrada"] - (long)corte["retiro"] + (long)corte["efectivo"];
        return corte;
    }

    /// <summary>
    /// The same string is compared with both id and code, so "5" finds id 5 or code 5, whichever
    /// row comes first.
    /// </summary>
    private static Dictionary<string, object?> Buscar(SqliteConnection c, string producto) =>
        c.Filas("SELECT * FROM productos WHERE id = $1 OR codigo = $1", producto).FirstOrDefault()
            ?? throw Error($"Producto desconocido: {producto}.");

    /// <summary>Changes a product's stock by cantidad and writes the movement with the stock after it.</summary>
    private object? Mover(SqliteConnection c, object? producto, string tipo, decimal cantidad, object? costo, string referencia, string nota)
    {
        // The new stock is rounded to 3 decimals and returned by the same statement. Indexing [0]
        // expects the product to exist.
        var existencia = c.Filas("UPDATE productos SET existencias = round(existencias + $2, 3) WHERE id = $1 RETURNING existencias",
            producto, cantidad)[0]["existencias"];
        c.Ejecutar("INSERT INTO movimientos (producto_id, tipo, cantidad, existencia, costo, referencia, nota, usuario) " +
            "VALUES ($1,$2,$3,$4,$5,$6,$7,$8)", producto, tipo, cantidad, existencia, costo, referencia, nota, Sesion.Nombre);
        return existencia;
    }
}
