/*
 * Defines the SQLite schema as a list of migration scripts that Program hands to BaseDatos. The
 * single script creates users, settings, a bitacora log, the catalog, sales with their lines,
 * stock movements and cash entries. Money columns are INTEGER cents and quantities are REAL so
 * weighed goods keep fractions. Dates are TEXT in local 'YYYY-MM-DD HH:MM:SS' form, the same text
 * Ejemplo writes. Ordering and range filters on the fecha indexes therefore work as plain string
 * comparison.
 */
namespace OrionPOS;

// Migraciones del esquema; se aplican en orden.
internal static class Esquema
{
    /// <summary>
    /// Each element may hold several statements separated by semicolons. Product deletion is
    /// declared to cascade to movimientos, but only nulls producto_id in venta_items. Sale lines
    /// keep their own code, name, unit, price and cost, so those values stay with the sale.
    /// Deleting a sale removes its lines. productos.codigo is UNIQUE yet nullable, allowing many
    /// items without a barcode; iva defaults to 16.
    /// </summary>
    public static readonly string[] Migraciones =
    [
        """
        CREATE TABLE usuarios (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          nombre TEXT NOT NULL,
          rol TEXT NOT NULL,
          nip TEXT NOT NULL,
          activo INTEGER NOT NULL DEFAULT 1,
          creado TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE config (clave TEXT PRIMARY KEY, valor TEXT NOT NULL);
        CREATE TABLE bitacora (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          usuario TEXT NOT NULL,
          accion TEXT NOT NULL,
          detalle TEXT NOT NULL DEFAULT ''
        );CREATE TABLE categorias (id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL UNIQUE COLLATE NOCASE);
        CREATE TABLE productos (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          codigo TEXT UNIQUE,
          nombre TEXT NOT NULL,
          categoria_id INTEGER REFERENCES categorias(id) ON DELETE SET NULL,
          unidad TEXT NOT NULL DEFAULT 'pza',
          precio INTEGER NOT NULL DEFAULT 0,
          costo INTEGER NOT NULL DEFAULT 0,
          iva INTEGER NOT NULL DEFAULT 16,
          existencias REAL NOT NULL DEFAULT 0,
          minimo REAL NOT NULL DEFAULT 0,
          activo INTEGER NOT NULL DEFAULT 1,
          creado TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          actualizado TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE INDEX productos_nombre ON productos (nombre COLLATE NOCASE);
        CREATE TABLE ventas (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          folio INTEGER NOT NULL UNIQUE,
          fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          usuario TEXT NOT NULL,
          cliente TEXT NOT NULL DEFAULT '',
          subtotal INTEGER NOT NULL,
          descuento INTEGER NOT NULL DEFAULT 0,
          total INTEGER NOT NULL,
          iva INTEGER NOT NULL DEFAULT 0,
          metodo TEXT NOT NULL,
          recibido INTEGER NOT NULL DEFAULT 0,
          cambio INTEGER NOT NULL DEFAULT 0,
          referencia TEXT NOT NULL DEFAULT '',
          estado TEXT NOT NULL DEFAULT 'pagada',
          cancelada_por TEXT, cancelada_fecha TEXT, cancelada_motivo TEXT
        );
        CREATE INDEX ventas_fecha ON ventas (fecha);
        CREATE TABLE venta_items (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          venta_id INTEGER NOT NULL REFERENCES ventas(id) ON DELETE CASCADE,
          producto_id INTEGER REFERENCES productos(id) ON DELETE SET NULL,
          codigo TEXT, nombre TEXT NOT NULL, unidad TEXT NOT NULL DEFAULT 'pza',
          cantidad REAL NOT NULL, precio INTEGER NOT NULL, costo INTEGER NOT NULL DEFAULT 0, descuento INTEGER NOT NULL DEFAULT 0, importe INTEGER NOT NULL
        );
        CREATE INDEX venta_items_venta ON venta_items (venta_id);
        CREATE INDEX venta_items_producto ON venta_items (producto_id);
        CREATE TABLE movimientos (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          producto_id INTEGER NOT NULL REFERENCES productos(id) ON DELETE CASCADE,
          tipo TEXT NOT NULL,                 -- inicial | entrada | venta | cancelacion | ajuste | merma
          cantidad REAL NOT NULL,             -- positiva entra, negativa sale
          existencia REAL NOT NULL,           -- existencias después del movimiento
          costo INTEGER,
          referencia TEXT NOT NULL DEFAULT '',
          nota TEXT NOT NULL DEFAULT '',
          usuario TEXT NOT NULL
        );
        CREATE INDEX movimientos_producto ON movimientos (producto_id, fecha);
        CREATE INDEX movimientos_fecha ON movimientos (fecha);
        CREATE TABLE caja (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          tipo TEXT NOT NULL,                 -- fondo | entrada | retiro
          monto INTEGER NOT NULL,
          motivo TEXT NOT NULL DEFAULT '',
          usuario TEXT NOT NULL
        );
        CREATE INDEX caja_fecha ON caja (fecha);
        """,
    ];
}
