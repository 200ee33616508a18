/*
 * Fills the database with a demo catalog and eleven days of sales. Cargar walks the Productos
 * table once. For each row it creates the category if needed, inserts the product priced in cents,
 * and writes an 'inicial' stock movement. It keeps the new ids and snapshot fields for the sales
 * pass. It then generates sales with a fixed-seed Random, writing each sale with its lines, plus a
 * 50000-cent opening float per day and one sample cashier user. Every insert goes through the
 * connection the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Orion.Escritorio;

namespace OrionPOS;

// Datos de ejemplo para probar la app sin teclear. Solo se invoca si la llamada
// trae { "ejemplo": true }.
internal static class Ejemplo
{
    // (categoría, código de barras | "" si se vende a granel sin código,
    //  nombre, unidad pza|kg, precio, costo, existencia inicial, [mínimo, iva])
    private static readonly (string Cat, string Codigo, string Nombre, string Uni,
        decimal Precio, decimal Costo, decimal Stock, decimal Minimo, int Iva)[] Productos =
    {
        ("Abarrotes", "7501055300075", "Arroz Morelos 1 kg",     "pza", 32m, 24.50m, 40m,  10m, 0),
        ("Abarrotes", "7501052414027", "Frijol negro 1 kg",      "pza", 38m, 29.00m, 35m,  10m, 0),
        ("Abarrotes", "7501000111206", "Aceite vegetal 1 L",     "pza", 49m, 38.00m, 24m,   8m, 0),
        ("Abarrotes", "7501058617897", "Azúcar estándar 1 kg",   "pza", 34m, 26.00m, 30m,  10m, 0),
        ("Abarrotes", "7501020515343", "Atún en agua 140 g",     "pza", 22m, 15.80m, 48m,  12m, 0),
        ("Abarrotes", "7501003340139", "Sopa de pasta 200 g",    "pza", 12m, 8.20m,  60m,  20m, 0),
        ("Abarrotes", "7501008042958", "Café soluble 100 g",     "pza", 78m, 59.00m, 14m,   6m, 0),
        ("Abarrotes", "",              "Huevo blanco (kg)",      "kg",  46m, 36.00m, 18.5m,  5m, 0),
        ("Abarrotes", "",              "Tortilla de maíz (kg)",  "kg",  24m, 17.00m, 12m,   4m, 0),
        ("Lácteos",   "7501055363407", "Leche entera 1 L",       "pza", 29m, 23.00m, 36m,  12m, 0),
        ("Lácteos",   "7501040090042", "Yogur natural 1 kg",     "pza", 45m, 34.00m, 10m,   4m, 0),
        ("Lácteos",   "7501040005374", "Queso panela 400 g",     "pza", 72m, 55.00m, 8m,    4m, 0),
        ("Lácteos",   "7501040011542", "Crema ácida 450 ml",     "pza", 42m, 31.00m, 3m,    5m, 0),
        ("Bebidas",   "7501055310883", "Refresco cola 600 ml",   "pza", 20m, 13.50m, 72m,  24m, 16),
        ("Bebidas",   "7501055309627", "Refresco cola 2 L",      "pza", 38m, 28.00m, 30m,  10m, 16),
        ("Bebidas",   "7501086801046", "Agua natural 1.5 L",     "pza", 16m, 9.80m,  50m,  15m, 0),
        ("Bebidas",   "7501035911208", "Jugo de naranja 1 L",    "pza", 32m, 23.00m, 16m,   6m, 0),
        ("Bebidas",   "7501064191176", "Bebida isotónica 600 ml","pza", 24m, 16.00m, 2m,    6m, 16),
        ("Botanas y dulces",  "7501011123588", "Papas fritas 45 g",       "pza", 19m, 12.40m, 40m,  12m, 16),
        ("Botanas y dulces",  "7501030415015", "Galletas de chocolate",   "pza", 22m, 15.00m, 28m,  10m, 16),
        ("Botanas y dulces",  "7501000923953", "Chocolate de leche 35 g", "pza", 16m, 10.00m, 36m,  12m, 16),
        ("Botanas y dulces",  "7500478016842", "Cacahuate japonés 100 g", "pza", 18m, 11.00m, 24m,   8m, 16),
        ("Limpieza",  "7501025400163", "Detergente en polvo 1 kg", "pza", 42m, 31.00m, 20m,  6m,  16),
        ("Limpieza",  "7501025440046", "Jabón para trastes 750 ml","pza", 36m, 25.00m, 15m,  6m,  16),
        ("Limpieza",  "7501019003165", "Cloro 1 L",                "pza", 19m, 12.50m, 22m,  8m,  16),
        ("Limpieza",  "7501943463307", "Papel higiénico 4 rollos", "pza", 39m, 28.00m, 26m,  8m,  16),
        ("Papelería", "7501001700124", "Cuaderno profesional raya 100 h",   "pza", 45m, 29.00m, 30m, 10m, 16),
        ("Papelería", "7501001700131", "Cuaderno profesional cuadro 100 h", "pza", 45m, 29.00m, 24m, 10m, 16),
        ("Papelería", "7501214920045", "Bolígrafo azul",             "pza",  8m, 4.20m,  120m, 30m, 16),
        ("Papelería", "7501214920052", "Bolígrafo negro",            "pza",  8m, 4.20m,  96m,  30m, 16),
        ("Papelería", "7501065100121", "Lápiz del número 2",         "pza",  6m, 3.00m,  80m,  25m, 16),
        ("Papelería", "7501065104532", "Goma blanca",                "pza",  7m, 3.50m,  45m,  15m, 16),
        ("Papelería", "7501065300448", "Pegamento en barra 21 g",    "pza", 22m, 13.00m, 18m,   8m, 16),
        ("Papelería", "7501096700045", "Hojas blancas carta (paquete 100)", "pza", 55m, 38.00m, 12m,  5m, 16),
        ("Papelería", "",              "Copia blanco y negro",       "pza",  2m, 0.60m,  5000m, 500m, 16),
        ("Papelería", "",              "Impresión a color",          "pza",  8m, 2.50m,  2000m, 200m, 16),
        ("Higiene personal", "7501035904521", "Pasta dental 100 ml", "pza", 34m, 24.00m, 14m,   6m, 16),
        ("Higiene personal", "7501056330187", "Jabón de tocador 150 g", "pza", 18m, 11.50m, 25m,  8m, 16),
        ("Higiene personal", "7501056330255", "Shampoo 400 ml",      "pza", 58m, 42.00m, 1m,    4m, 16),
        ("Frutas y verduras", "", "Jitomate saladet (kg)",  "kg", 28m, 19.00m, 14.2m, 5m, 0),
        ("Frutas y verduras", "", "Cebolla blanca (kg)",    "kg", 26m, 17.00m, 9.8m,  4m, 0),
        ("Frutas y verduras", "", "Plátano (kg)",           "kg", 22m, 14.00m, 11.5m, 4m, 0),
    };

    /// <summary>
    /// usuario is recorded as the author of every movement, sale and cash entry written here.
    /// </summary>
    public static void Cargar(SqliteConnection c, string usuario)
    {
        // Catálogo: categorías y productos con su existencia inicial.
        var ids = new List<(long Id, long Precio, long Costo, string Uni, string Nombre, string? Codigo)>();
        // Each row yields one product and one movement; ids keeps id, price, cost, unit, name and
        // code so the sales pass needs no query.
        foreach (var p in Productos)
        {
            // Reuses the category when one exists, else inserts it; the column is NOCASE, so a
            // name differing only in case matches the same row.
            var cat = c.Escalar("SELECT id FROM categorias WHERE nombre = $1", p.Cat)
                ?? c.Insertar("INSERT INTO categorias (nombre) VALUES ($1)", p.Cat);
            // Money is stored as integer cents: 24.50 becomes 2450; the cast truncates any
            // fraction below a cent.
            var precio = (long)(p.Precio * 100);
            var costo = (long)(p.Costo * 100);
            // Items sold without a barcode store NULL rather than "", because the UNIQUE codigo
            // column accepts many NULLs but only one empty string.
            var codigo = p.Codigo.Length > 0 ? p.Codigo : null;
            // Backdated 15 days so the product predates every generated sale.
            var id = c.Insertar(
                "INSERT INTO productos (codigo, nombre, categoria_id, unidad, precio, costo, iva, minimo, existencias, creado) " +
                "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9, datetime('now','localtime','-15 day'))",
                codigo, p.Nombre, cat, p.Uni, precio, costo, p.Iva, p.Minimo, p.Stock);
            // Both cantidad and existencia take the stock value ($2 twice), since the starting
            // movement takes the level from zero to that amount.
            c.Ejecutar("INSERT INTO movimientos (fecha, producto_id, tipo, cantidad, existencia, costo, nota, usuario) " +
                       "VALUES (datetime('now','localtime','-15 day'),$1,'inicial',$2,$2,$3,'Existencia inicial',$4)",
                id, p.Stock, costo, usuario);
            ids.Add((id, precio, costo, p.Uni, p.Nombre, codigo));
        }

        // Ventas: últimos 11 días, de 8 a 20 h, con fondo en caja cada mañana
        var rnd = new Random(2026);
        long folio = 0;
        // Days run from 10 back to 0, oldest first, so folios, pre-incremented from 0 and starting
        // at 1, rise from one day to the next.
        for (var dia = 10; dia >= 0; dia--)
        {
            // Past days get 14 to 29 sales, since the upper bound of Next is exclusive.
            var n = dia == 0 ? 9 : rnd.Next(14, 30);   // hoy, solo unas cuantas
            for (var k = 0; k < n; k++)
            {
                // Hour 8 plus 0 to 11 puts each sale between 8:00 and 19:59 of that day.
                var cuando = DateTime.Today.AddDays(-dia).AddHours(8 + rnd.Next(0, 12)).AddMinutes(rnd.Next(0, 60));
                // A time today that would lie in the future moves to 5 to 119 minutes before now.
                if (cuando > DateTime.Now) cuando = DateTime.Now.AddMinutes(-rnd.Next(5, 120));

                // Draws one to five products; DistinctBy drops repeats, so a sale may end up with
                // fewer lines than were drawn.
                var picks = Enumerable.Range(0, rnd.Next(1, 6))
                    .Select(_ => ids[rnd.Next(ids.Count)]).DistinctBy(x => x.Id).ToList();
                var lineas = picks.Select(p =>
                {
                    // Weighed items get 0.250 to under 1.750 kg at three decimals; pieces get 1 to
                    // 3.
                    var cant = p.Uni == "kg" ? Math.Round((decimal)(rnd.NextDouble() * 1.5 + 0.25), 3) : rnd.Next(1, 4);
                    // Line amount in cents: 4600 × 1.234 = 5676.4, rounded to 5676; decimal
                    // Math.Round sends exact halves to the even neighbour.
                    var imp = (long)Math.Round(p.Precio * cant);
                    return (p, cant, imp);
                }).ToList();
                var total = lineas.Sum(l => l.imp);

                var roll = rnd.NextDouble();
                // One roll splits methods at about 62% cash, 28% card and 10% transfer.
                var metodo = roll < 0.62 ? "efectivo" : roll < 0.9 ? "tarjeta" : "transferencia";
                // Cash is paid with the total rounded up to a multiple of 5000 cents: 12345 gives
                // 15000 and change 2655; other methods pay the exact total, so change is 0.
                var recibido = metodo == "efectivo" ? (long)Math.Ceiling(total / 5000.0) * 5000 : total;
                // Prices include VAT, so a taxed line's tax is the amount minus amount/1.16: 2000
                // gives 2000 − 1724 = 276. The rate is read back from Productos by matching the
                // name.
                var iva = lineas.Sum(x => Productos.First(p => p.Nombre == x.p.Nombre).Iva > 0
                    ? x.imp - (long)Math.Round(x.imp / 1.16m) : 0);

                // subtotal and total both take $4, as no discount is applied here.
                var id = c.Insertar(
                    "INSERT INTO ventas (folio, fecha, usuario, subtotal, total, iva, metodo, recibido, cambio) " +
                    "VALUES ($1,$2,$3,$4,$4,$5,$6,$7,$8)",
                    ++folio, cuando.ToString("yyyy-MM-dd HH:mm:ss"), usuario,
                    total, iva, metodo, recibido, recibido - total);
                // Lines copy code, name, unit, price and cost as they were at sale time.
                foreach (var (p, cant, imp) in lineas)
                    c.Ejecutar(
                        "INSERT INTO venta_items (venta_id, producto_id, codigo, nombre, unidad, cantidad, precio, costo, importe) " +
                        "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9)",
                        id, p.Id, p.Codigo, p.Nombre, p.Uni, cant, p.Precio, p.Costo, imp);
            }
            // Every past day gets a 50000-cent opening float at 8:00; today's is written after the
            // loop.
            if (dia > 0)
                c.Ejecutar("INSERT INTO caja (fecha, tipo, monto, motivo, usuario) VALUES ($1,'fondo',50000,'Fondo de caja',$2)",
                    DateTime.Today.AddDays(-dia).AddHours(8).ToString("yyyy-MM-dd HH:mm:ss"), usuario);
        }
        c.Ejecutar("INSERT INTO caja (fecha, tipo, monto, motivo, usuario) VALUES ($1,'fondo',50000,'Fondo de caja',$2)",
            DateTime.Today.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss"), usuario);

        // Adds a cashier whose nip column holds the value returned by Seguridad.Hash, not the
        // digits themselves.
        c.Ejecutar("INSERT INTO usuarios (nombre, rol, nip) VALUES ('Cajero de ejemplo','cajero',$1)", Seguridad.Hash("0000"));
    }
}
