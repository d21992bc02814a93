/*
 * Stores and reads a vehicle workshop's customers, vehicles, work orders, catalog suggestions,
 * receivables and payments in a SQLite file. The data methods each open their own connection
 * through OpenV02 and run parameterized SQL through Cmd, Scalar, Insert and Exec. Most return
 * Task.FromResult or Task.CompletedTask, so the work runs synchronously on the calling thread.
 * Multi-statement writes run in one transaction, and Commit is their last database step, so an
 * exception before it disposes the transaction uncommitted and nothing is kept. Prices come from
 * LineTotal and BuildQuote over a work order draft. QuoteCheckoutAsync caches a quote and creates
 * the receivable that RecordPaymentAsync and the Settled transition need, and SaveWorkOrderAsync
 * discards both.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using VelleTix.Core;
using Microsoft.Data.Sqlite;

namespace VelleTix.Data;

/// <summary>
/// Passes the database path to SqliteStorageService and implements IVelleTixV02Service on
/// connections it opens itself through OpenV02.
/// </summary>
public class SqliteV02Service : SqliteStorageService, IVelleTixV02Service
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The cached checkout
    /// quote is written and read back with these same options, so it round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Resolved once to an absolute path in the constructor, so a later change of the process
    /// working directory does not change which file OpenV02 opens.
    /// </summary>
    private readonly string _path;

    public SqliteV02Service(string databasePath)
        : base(databasePath)
    {
        _path = Path.GetFullPath(databasePath);
    }

    /// <summary>
    /// Returns a new, already open connection that the caller owns and must dispose. Foreign keys
    /// are enforced on this connection. Pooling is off, so disposing really closes the file.
    /// Commands default to a 30-second timeout.
    /// </summary>
    private SqliteConnection OpenV02()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            ForeignKeys = true,
            Pooling = false,
            DefaultTimeout = 30,
        };
        var c = new SqliteConnection(builder.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Builds a command tied to the given transaction, adding each name/value pair as a parameter;
    /// the caller disposes it. Microsoft.Data.Sqlite rejects a command that lacks the pending
    /// transaction of its connection, which is why every call made inside a transaction passes tx,
    /// reads included.
    /// </summary>
    private static SqliteCommand Cmd(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string Name, object? Value)[] args
    )
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // A null value is sent as DBNull so it becomes SQL NULL. AddWithValue takes the SQLite
            // type from the runtime value, so longs bind as integers and strings as text.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Returns the first column of the first row as a long. With no row, ExecuteScalar gives null
    /// and Convert.ToInt64 turns that into 0, so looking up a missing row reads as 0 rather than
    /// failing. A SQL NULL value throws instead.
    /// </summary>
    private static long Scalar(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string, object?)[] args
    )
    {
        using var c = Cmd(db, tx, sql, args);
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appends RETURNING id to a single INSERT and returns the new row's id through Scalar. The SQL
    /// passed in must therefore end right after its VALUES list.
    /// </summary>
    private static long Insert(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string, object?)[] args
    ) => Scalar(db, tx, sql + " RETURNING id", args);

    /// <summary>
    /// Returns the affected-row count. Callers compare it with 1 to detect a missing row or a
    /// status that changed underneath them.
    /// </summary>
    private static int Exec(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string, object?)[] args
    )
    {
        using var c = Cmd(db, tx, sql, args);
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// Text and Long map SQL NULL to a C# null so that optional columns can feed nullable record
    /// fields.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static long? Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, and ParseExact throws FormatException on any other
    /// shape. In this form, text order equals date order, which the ORDER BY clauses on date
    /// columns rely on.
    /// </summary>
    private static DateOnly ParseDate(string s) =>
        DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly? ParseNullableDate(string? s) => s is null ? null : ParseDate(s);

    /// <summary>
    /// Writes the same invariant yyyy-MM-dd text that ParseDate reads. A null date becomes a null
    /// parameter and so SQL NULL.
    /// </summary>
    private static string? FormatDate(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Folds a plate to a bare key. FormKC turns full-width letters and digits into ASCII, every
    /// character that is not a letter or digit is dropped, and the rest is upper-cased. For
    /// example, "ａｂ-１２ 3" becomes "AB123".
    /// </summary>
    private static string NormalizePlate(string s) =>
        new(s.Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit).Select(
            char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Computes one line's charge in minor units. Hourly labor is priced here from minutes and an
    /// hourly rate. Every other line, per-item labor included, goes to Pricing.LineTotal with
    /// quantity, unit price and discount. The hourly path throws ArgumentException for missing or
    /// negative minutes or rate, and for a discount above the subtotal.
    /// </summary>
    private static long LineTotal(WorkLineDraft l)
    {
        if (l.Category != WorkLineCategory.Labor || l.LaborMode != LaborPriceMode.Hourly)
        {
            return Pricing.LineTotal(l.QuantityScaled, l.UnitPriceMinor, l.DiscountMinor);
        }

        // The product is formed in decimal before dividing by 60, so partial hours are not
        // truncated. For example, 90 minutes at 1200 per hour gives 1800, while 50 minutes at 1000
        // per hour gives 833.33…, which Pricing.RoundMinor then rounds.
        var subtotal =
            (l.LaborMinutes is null or < 0 || l.HourlyRateMinor is null or < 0)
                ? throw new ArgumentException("工時與費率不可空白或負數")
                : Pricing.RoundMinor((decimal)l.LaborMinutes.Value * l.HourlyRateMinor.Value / 60);
        // A discount equal to the subtotal is allowed and leaves a zero line.
        if (l.DiscountMinor > subtotal)
        {
            throw new ArgumentException("行項折扣超過工資");
        }

        // checked makes an overflow throw OverflowException instead of wrapping.
        return checked(subtotal - l.DiscountMinor);
    }

    /// <summary>
    /// A line with no AdditionId always counts. A line tied to an addition counts only when the
    /// same draft holds an addition with that Id marked Accepted, so an Id with no matching
    /// addition, or a pending one, is not approved.
    /// </summary>
    private static bool Approved(WorkOrderDraft draft, WorkLineDraft l) =>
        l.AdditionId is null || draft.Additions.Any(a => a.Id == l.AdditionId && a.Accepted);

    /// <summary>
    /// Turns a draft into a CheckoutQuote. Every non-discount line becomes a ChargeLine carrying
    /// its total, whether it belongs to an addition, and whether it is approved. LineTotal runs for
    /// unapproved lines too, so an invalid line throws even when it would not be charged.
    /// </summary>
    private static CheckoutQuote BuildQuote(WorkOrderDraft draft, CheckoutOptions options)
    {
        // Select is lazy, so these totals are computed only when CheckoutPricing.Calculate
        // enumerates the sequence.
        var lines = draft
            .Lines.Where(l => l.Category != WorkLineCategory.Discount)
            .Select(l => new ChargeLine(LineTotal(l), l.AdditionId is not null, Approved(draft, l)));
        // Discount lines are never charge lines. The totals of the approved ones are added to the
        // order discount passed to CheckoutPricing.Calculate, and the sum is checked so an
        // overflow throws.
        return CheckoutPricing.Calculate(lines, checked(draft.OrderDiscountMinor + draft.Lines.Where(
            l => l.Category == WorkLineCategory.Discount && Approved(draft, l))
            .Aggregate(0L, (sum, l) => checked(sum + LineTotal(l)))), options);
    }

    /// <summary>
    /// Finds vehicles with their current owner by free text, returning at most limit rows in
    /// vehicle id order. A blank query sets $empty and returns the first rows unfiltered. Otherwise
    /// a vehicle matches when its plate_key contains the plate-folded query, or when the owner's
    /// name or any of the owner's contact values contains the trimmed query. SQLite LIKE ignores
    /// case only for ASCII letters. Vehicles whose current customer row does not join are left out.
    /// </summary>
    public Task<IReadOnlyList<VehicleQuickResult>> QuickFindVehiclesAsync(
        string query,
        int limit = 20,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (limit is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        // Trimming comes before the empty test, so a query of only spaces counts as empty.
        query = query.Trim();
        using var db = OpenV02();
        using var c = Cmd(
            db,
            null,
            """
            SELECT v.id,c.id,v.plate,c.name,v.make,v.model,v.model_year,v.raw_year,v.color,v.vin
            FROM vehicles v JOIN customers c ON c.id=v.current_customer_id
            WHERE $empty=1 OR v.plate_key LIKE $key ESCAPE '\' OR c.name LIKE $text ESCAPE '\'
               OR EXISTS(SELECT 1 FROM customer_contacts cc WHERE cc.customer_id=c.id AND cc.value LIKE $text ESCAPE '\')
            ORDER BY v.id LIMIT $limit
            """,
            ("$empty", query.Length == 0 ? 1 : 0), ("$key", "%" + Escape(NormalizePlate(query)) + "%"), ("$text", "%" + Escape(query) + "%"),
            ("$limit", limit)
        );
        var rows = new List<VehicleQuickResult>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            // model_year is narrowed to int under checked, so an out-of-range stored value throws
            // OverflowException rather than wrapping.
            rows.Add(
                new VehicleQuickResult(
                    r.GetInt64(0),
                    r.GetInt64(1),
                    r.GetString(2),
                    r.GetString(3),
                    Text(r, 4),
                    Text(r, 5),
                    Long(r, 6) is { } y ? checked((int)y) : null,
                    Text(r, 7),
                    Text(r, 8),
                    Text(r, 9)
                )
            );
        }

        // The list is fully read before the using declarations dispose the reader, command and
        // connection on return.
        return Task.FromResult<IReadOnlyList<VehicleQuickResult>>(rows);
    }

    /// <summary>
    /// Escapes LIKE wildcards for the ESCAPE '\' clauses. The backslash is doubled first; doubling
    /// it last would also double the backslashes just added for % and _. For example, 5%_a\b
    /// becomes 5\%\_a\\b, which matches those characters literally.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);

    /// <summary>
    /// Loads one vehicle with its ownership history, work orders and active reminders. It returns
    /// null when the vehicle id is unknown or its current customer row does not join. All four
    /// reads share one connection and run without a transaction.
    /// </summary>
    public Task<VehicleHistory?> GetVehicleHistoryAsync(
        long vehicleId,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        VehicleQuickResult? vehicle;
        using (
            var c = Cmd(
                db,
                null,
                "SELECT v.id,c.id,v.plate,c.name,v.make,v.model,v.model_year,v.raw_year,v.color,v.vin FROM vehicles v JOIN customers c ON c.id=v.current_customer_id WHERE v.id=$id",
                ("$id", vehicleId)
            )
        )
        using (var r = c.ExecuteReader())
        {
            vehicle = !r.Read()
                ? null
                : new VehicleQuickResult(
                    r.GetInt64(0),
                    r.GetInt64(1),
                    r.GetString(2),
                    r.GetString(3),
                    Text(r, 4),
                    Text(r, 5),
                    Long(r, 6) is { } year ? checked((int)year) : null,
                    Text(r, 7),
                    Text(r, 8),
                    Text(r, 9)
                );
        }

        if (vehicle is null)
        {
            return Task.FromResult<VehicleHistory?>(null);
        }

        // Periods come back by start_date. An open period has a NULL end_date, which
        // ParseNullableDate turns into a null end.
        var ownership = new List<OwnershipPeriod>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT o.customer_id,c.name,o.start_date,o.end_date FROM vehicle_ownerships o JOIN customers c ON c.id=o.customer_id WHERE o.vehicle_id=$id ORDER BY o.start_date",
                ("$id", vehicleId)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                ownership.Add(
                    new OwnershipPeriod(
                        r.GetInt64(0),
                        r.GetString(1),
                        ParseDate(r.GetString(2)),
                        ParseNullableDate(Text(r, 3))
                    )
                );
            }
        }

        // Newest orders come first, with ties broken by the higher id. The due column falls back
        // to the order total when no receivable exists, so an order that was never quoted shows
        // its full total as due.
        var orders = new List<WorkOrderSummary>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT w.id,w.number,w.workflow_status,w.order_date,w.total_minor,coalesce(rec.due_minor,w.total_minor) FROM work_orders w LEFT JOIN receivables rec ON rec.work_order_id=w.id WHERE w.vehicle_id=$id ORDER BY w.order_date DESC,w.id DESC",
                ("$id", vehicleId)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                orders.Add(
                    new WorkOrderSummary(
                        r.GetInt64(0),
                        r.GetString(1),
                        Enum.Parse<WorkOrderStatus>(r.GetString(2)),
                        ParseDate(r.GetString(3)),
                        r.GetInt64(4),
                        r.GetInt64(5)
                    )
                );
            }
        }

        // Only reminders in the Active state are read, ordered by due date and then id. SQLite
        // sorts NULL first in ascending order, so reminders without a due date lead.
        var reminders = new List<ReminderRow>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT r.kind,r.due_date,r.due_km,v.odometer_km,c.address FROM reminders r JOIN vehicles v ON v.id=r.vehicle_id JOIN customers c ON c.id=v.current_customer_id WHERE r.vehicle_id=$id AND r.state='Active' ORDER BY r.due_date,r.id",
                ("$id", vehicleId)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                // Customer id, name and plate are taken from the vehicle already loaded. From this
                // row come only the address, kind, due date, due kilometres and odometer.
                reminders.Add(
                    new ReminderRow(
                        vehicleId,
                        vehicle.CustomerId,
                        vehicle.CustomerName,
                        Text(r, 4),
                        vehicle.Plate,
                        r.GetString(0),
                        ParseNullableDate(Text(r, 1)),
                        Long(r, 2),
                        Long(r, 3)
                    )
                );
            }
        }

        return Task.FromResult<VehicleHistory?>(
            new VehicleHistory(vehicle, ownership, orders, reminders)
        );
    }

    /// <summary>
    /// Rebuilds a full work order from its header, additions with consents, lines, payments and any
    /// cached checkout quote. It returns null when the header row is absent. The reads share one
    /// connection without a transaction.
    /// </summary>
    public Task<WorkOrderDetail?> GetWorkOrderAsync(
        long id,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        WorkOrderDraft draft;
        WorkOrderStatus status;
        int revision;
        // additional_work_notice is coalesced to an empty string, so the draft always receives a
        // non-null notice.
        using (
            var c = Cmd(
                db,
                null,
                "SELECT number,customer_id,vehicle_id,order_date,diagnosis,repair_description,estimate_expires_on,signature_label,coalesce(additional_work_notice,''),discount_minor,workflow_status,revision,promised_delivery_on FROM work_orders WHERE id=$id",
                ("$id", id)
            )
        )
        using (var r = c.ExecuteReader())
        {
            if (!r.Read())
            {
                return Task.FromResult<WorkOrderDetail?>(null);
            }

            // Lines and additions start empty and are filled in by the with expression at the end,
            // once their own queries have run.
            draft = new WorkOrderDraft(
                id,
                r.GetString(0),
                r.GetInt64(1),
                r.GetInt64(2),
                ParseDate(r.GetString(3)),
                Text(r, 4),
                Text(r, 5),
                ParseNullableDate(Text(r, 6)),
                Text(r, 7),
                r.GetString(8),
                Array.Empty<WorkLineDraft>(),
                Array.Empty<AdditionDraft>(),
                r.GetInt64(9),
                ParseNullableDate(Text(r, 12))
            );
            // Status is stored as the enum name, and Enum.Parse throws on any text that is not a
            // WorkOrderStatus member.
            status = Enum.Parse<WorkOrderStatus>(r.GetString(10));
            revision = r.GetInt32(11);
        }

        // Each addition is read with the consent joined to it. Accepted is true only when the
        // state text is exactly "Accepted". Consent time, method and name stay null when no
        // consent row joins.
        var additions = new List<AdditionDraft>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT a.id,a.title,a.reason,a.state,c.occurred_at,c.method,c.customer_name FROM work_order_additions a LEFT JOIN customer_consents c ON c.addition_id=a.id WHERE a.work_order_id=$id ORDER BY a.id",
                ("$id", id)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                additions.Add(
                    new AdditionDraft(
                        r.GetInt64(0),
                        r.GetString(1),
                        Text(r, 2),
                        r.GetString(3) == "Accepted",
                        Text(r, 4) is { } occurred ? DateTimeOffset.Parse(occurred) : null,
                        Text(r, 5),
                        Text(r, 6)
                    )
                );
            }
        }

        // Lines are ordered by line_no, which SaveWorkOrderAsync writes as 1-based positions, so
        // they return in draft order. The vendor name is null when the line has no vendor row.
        var lines = new List<WorkLineDraft>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT l.line_category,l.name_snapshot,l.code_snapshot,l.part_number,l.unit,l.qty_scaled,l.unit_price_minor,l.discount_minor,l.labor_mode,l.labor_minutes,l.hourly_rate_minor,l.vendor_id,l.addition_id,v.name FROM work_order_lines l LEFT JOIN vendors v ON v.id=l.vendor_id WHERE l.work_order_id=$id ORDER BY l.line_no",
                ("$id", id)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                // Labor mode text maps back through Enum.Parse. Minutes are narrowed to int under
                // checked.
                lines.Add(
                    new WorkLineDraft(
                        Enum.Parse<WorkLineCategory>(r.GetString(0)),
                        r.GetString(1),
                        Text(r, 2),
                        Text(r, 3),
                        Text(r, 4),
                        r.GetInt64(5),
                        r.GetInt64(6),
                        r.GetInt64(7),
                        Text(r, 8) is null ? null : Enum.Parse<LaborPriceMode>(Text(r, 8)!),
                        Long(r, 9) is { } minutes ? checked((int)minutes) : null,
                        Long(r, 10),
                        Long(r, 11),
                        Long(r, 12),
                        Text(r, 13)
                    )
                );
            }
        }

        // Payments come back in insert order. The timestamp prefers received_at, then paid_on,
        // then the Unix epoch, so DateTimeOffset.Parse always receives a value.
        var payments = new List<PaymentEntry>();
        using (
            var c = Cmd(
                db,
                null,
                "SELECT id,method,amount_minor,coalesce(received_at,paid_on,'1970-01-01T00:00:00+00:00'),note FROM payments WHERE work_order_id=$id ORDER BY id",
                ("$id", id)
            )
        )
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                payments.Add(
                    new PaymentEntry(
                        r.GetInt64(0),
                        id,
                        r.GetString(1),
                        r.GetInt64(2),
                        DateTimeOffset.Parse(r.GetString(3)),
                        Text(r, 4)
                    )
                );
            }
        }

        // The key matches the one QuoteCheckoutAsync writes and SaveWorkOrderAsync deletes. With
        // no row, ExecuteScalar gives null, which fails the string pattern and leaves quote null.
        CheckoutQuote? quote = null;
        using (
            var c = Cmd(
                db,
                null,
                "SELECT value_json FROM app_settings WHERE key=$key",
                ("$key", $"v02-quote:{id}")
            )
        )
        {
            if (c.ExecuteScalar() is string payload)
            {
                quote = JsonSerializer.Deserialize<CheckoutQuote>(payload, JsonOptions);
            }
        }

        return Task.FromResult<WorkOrderDetail?>(
            new WorkOrderDetail(
                id,
                draft with
                {
                    Lines = lines,
                    Additions = additions,
                },
                status,
                revision,
                payments,
                quote
            )
        );
    }

    /// <summary>
    /// Validates a draft, stores it in one transaction, and returns the work order id. A draft
    /// without an Id is inserted as a new Estimate. One with an Id replaces the header, lines,
    /// additions and consents, raises the revision, and drops the receivable and cached quote, so
    /// checkout must be quoted again before payment. Each save adds an estimates row whose version
    /// is the revision.
    /// </summary>
    public Task<long> SaveWorkOrderAsync(
        WorkOrderDraft draft,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (
            string.IsNullOrWhiteSpace(draft.Number)
            || draft.CustomerId <= 0
            || draft.VehicleId <= 0
        )
        {
            throw new ArgumentException("工單必要資料不足");
        }

        // The is < 0 patterns are false for null, so absent minutes or rate pass here and are
        // judged by LineTotal.
        foreach (var l in draft.Lines)
        {
            if (
                string.IsNullOrWhiteSpace(l.Name)
                || l.QuantityScaled < 0
                || l.UnitPriceMinor < 0
                || l.DiscountMinor < 0
                || l.LaborMinutes is < 0
                || l.HourlyRateMinor is < 0
            )
            {
                throw new ArgumentException("行項資料不正確");
            }

            // LineTotal is called only for its exceptions, so a bad hourly line or an excessive
            // discount fails before the database is opened.
            _ = LineTotal(l);
        }

        // Building the quote here also runs the whole pricing path before any write. Its figures
        // are stored now and replaced once the lines exist. The options literal is the same one
        // used for the final quote and in CreatePrintSnapshotAsync.
        var quote = BuildQuote(draft, new(false, false, false, 0.05m, 0));
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        // The vehicle must currently belong to the customer. Failing that, an existing order may
        // still be saved if it already records this same vehicle and customer, which keeps orders
        // editable after the vehicle changes hands. A new draft has no such fallback.
        if (
            Scalar(
                db,
                tx,
                "SELECT count(*) FROM vehicles WHERE id=$vehicle AND current_customer_id=$customer",
                ("$vehicle", draft.VehicleId),
                ("$customer", draft.CustomerId)
            ) != 1
        )
        {
            if (
                draft.Id is null
                || Scalar(
                    db,
                    tx,
                    "SELECT count(*) FROM work_orders WHERE id=$id AND vehicle_id=$vehicle AND customer_id=$customer",
                    ("$id", draft.Id),
                    ("$vehicle", draft.VehicleId),
                    ("$customer", draft.CustomerId)
                ) != 1
            )
            {
                throw new ArgumentException("車輛與客戶不符");
            }
        }

        long id;
        int revision;
        // Both status and workflow_status start as Estimate. Totals come from the provisional
        // quote.
        if (draft.Id is null)
        {
            id = Insert(
                db,
                tx,
                "INSERT INTO work_orders(number,customer_id,vehicle_id,status,workflow_status,order_date,subtotal_minor,total_minor,discount_minor,diagnosis,repair_description,estimate_expires_on,signature_label,additional_work_notice,promised_delivery_on) VALUES($number,$customer,$vehicle,'Estimate','Estimate',$date,$subtotal,$total,$discount,$diagnosis,$repair,$expires,$signature,$notice,$delivery)",
                ("$number", draft.Number),
                ("$customer", draft.CustomerId),
                ("$vehicle", draft.VehicleId),
                ("$date", FormatDate(draft.OrderDate)),
                ("$subtotal", quote.SubtotalMinor),
                ("$total", quote.TotalMinor),
                ("$discount", draft.OrderDiscountMinor),
                ("$diagnosis", draft.Diagnosis),
                ("$repair", draft.RepairDescription),
                ("$expires", FormatDate(draft.EstimateExpiresOn)),
                ("$signature", draft.SignatureLabel),
                ("$notice", draft.AdditionalWorkNotice),
                ("$delivery", FormatDate(draft.PromisedDeliveryOn))
            );
            // A new order's first estimate is recorded as version 1.
            revision = 1;
        }
        else
        {
            id = draft.Id.Value;
            // Existence is checked explicitly, since the UPDATE below would otherwise just affect
            // no rows.
            if (Scalar(db, tx, "SELECT count(*) FROM work_orders WHERE id=$id", ("$id", id)) != 1)
            {
                throw new InvalidOperationException("找不到工單");
            }

            // Once any payment exists, this method refuses to rewrite the order.
            if (
                Scalar(
                    db,
                    tx,
                    "SELECT count(*) FROM payments WHERE work_order_id=$id",
                    ("$id", id)
                ) > 0
            )
            {
                throw new InvalidOperationException("已收款不可改價");
            }

            // The next revision is read in SQL. The row is known to exist, so Scalar cannot fall
            // back to 0 here, and the narrowing to int is checked.
            revision = checked(
                (int)Scalar(
                    db,
                    tx,
                    "SELECT revision+1 FROM work_orders WHERE id=$id",
                    ("$id", id)
                )
            );
            Exec(
                db,
                tx,
                "UPDATE work_orders SET number=$number,customer_id=$customer,vehicle_id=$vehicle,order_date=$date,subtotal_minor=$subtotal,total_minor=$total,discount_minor=$discount,diagnosis=$diagnosis,repair_description=$repair,estimate_expires_on=$expires,signature_label=$signature,additional_work_notice=$notice,promised_delivery_on=$delivery,revision=$rev WHERE id=$id",
                ("$number", draft.Number),
                ("$customer", draft.CustomerId),
                ("$vehicle", draft.VehicleId),
                ("$date", FormatDate(draft.OrderDate)),
                ("$subtotal", quote.SubtotalMinor),
                ("$total", quote.TotalMinor),
                ("$discount", draft.OrderDiscountMinor),
                ("$diagnosis", draft.Diagnosis),
                ("$repair", draft.RepairDescription),
                ("$expires", FormatDate(draft.EstimateExpiresOn)),
                ("$signature", draft.SignatureLabel),
                ("$notice", draft.AdditionalWorkNotice),
                ("$delivery", FormatDate(draft.PromisedDeliveryOn)),
                ("$rev", revision),
                ("$id", id)
            );
            // Child rows are deleted and rebuilt from the draft rather than compared. Consents go
            // before additions because consent rows point at addition ids.
            Exec(db, tx, "DELETE FROM work_order_lines WHERE work_order_id=$id", ("$id", id));
            Exec(
                db,
                tx,
                "DELETE FROM customer_consents WHERE work_order_id=$id",
                ("$id", id)
            );
            Exec(
                db,
                tx,
                "DELETE FROM work_order_additions WHERE work_order_id=$id",
                ("$id", id)
            );
            // Without a receivable, GetReceivableAsync returns null and RecordPaymentAsync refuses
            // until QuoteCheckoutAsync runs again.
            Exec(db, tx, "DELETE FROM receivables WHERE work_order_id=$id", ("$id", id));
        }

        // Maps each addition Id carried by the draft to the id of its freshly inserted row, so
        // lines can re-point their AdditionId. Additions without an Id get rows but no entry, so
        // no line can refer to them. If two additions share an Id, the later one wins.
        var additionIds = new Dictionary<long, long>();
        foreach (var a in draft.Additions)
        {
            // proposed_at is set to the current UTC time on every save, for existing additions as
            // well as new ones.
            var additionId = Insert(
                db,
                tx,
                "INSERT INTO work_order_additions(work_order_id,title,reason,state,proposed_at) VALUES($id,$title,$reason,$state,$at)",
                ("$id", id),
                ("$title", a.Title),
                ("$reason", a.Reason),
                ("$state", a.Accepted ? "Accepted" : "Pending"),
                ("$at", DateTimeOffset.UtcNow.ToString("O"))
            );
            if (a.Id is { } old)
            {
                additionIds[old] = additionId;
            }

            // An accepted addition gets a consent row. A missing method or customer name falls
            // back to fixed placeholder text, and a missing acceptance time falls back to now.
            if (a.Accepted)
            {
                Exec(
                    db,
                    tx,
                    "INSERT INTO customer_consents(work_order_id,addition_id,decision,method,customer_name,occurred_at) VALUES($id,$addition,'Accepted',$method,$name,$at)",
                    ("$id", id),
                    ("$addition", additionId),
                    ("$method", a.ConsentMethod ?? "記錄"),
                    ("$name", a.CustomerName ?? "未記錄"),
                    ("$at", (a.AcceptedAt ?? DateTimeOffset.UtcNow).ToString("O"))
                );
            }
        }

        // line_no is the 1-based position in draft.Lines, which GetWorkOrderAsync later sorts by.
        for (var i = 0; i < draft.Lines.Count; i++)
        {
            var l = draft.Lines[i];
            var additionId =
                l.AdditionId is { } old && additionIds.TryGetValue(old, out var mapped)
                    ? (long?)mapped
                    : null;
            // A line naming an addition that is not among the draft's additions aborts the whole
            // save.
            if (l.AdditionId is not null && additionId is null)
            {
                throw new ArgumentException("行項加修代碼無效");
            }

            // Only Part lines get kind Part. Every other category, outsourced and discount lines
            // included, is stored as Labor beside its exact line_category.
            var kind = l.Category == WorkLineCategory.Part ? "Part" : "Labor";
            var vendorId = l.VendorId;
            // For an outsourced line with a vendor name, the trimmed name is looked up exactly and
            // the lowest matching vendor id is reused; otherwise a vendor row is created inside
            // this transaction. Other lines keep their VendorId as given.
            if (l.Category == WorkLineCategory.Outsource && !string.IsNullOrWhiteSpace(l.VendorName))
            {
                using var cVendor = Cmd(
                    db,
                    tx,
                    "SELECT id FROM vendors WHERE name=$name ORDER BY id LIMIT 1",
                    ("$name", l.VendorName.Trim())
                );
                // The integer id arrives as a long; with no match ExecuteScalar gives null, which
                // leads to the insert.
                vendorId = cVendor.ExecuteScalar() is long existingVendorId
                    ? existingVendorId
                    : Insert(
                        db,
                        tx,
                        "INSERT INTO vendors(name) VALUES($name)",
                        ("$name", l.VendorName.Trim())
                    );
            }

            // Each line stores its own total from LineTotal next to the inputs it was computed
            // from.
            Exec(
                db,
                tx,
                "INSERT INTO work_order_lines(work_order_id,line_no,kind,line_category,code_snapshot,name_snapshot,part_number,unit,qty_scaled,unit_price_minor,discount_minor,total_minor,labor_mode,labor_minutes,hourly_rate_minor,vendor_id,addition_id) VALUES($id,$no,$kind,$cat,$code,$name,$part,$unit,$qty,$price,$discount,$total,$mode,$minutes,$rate,$vendor,$addition)",
                ("$id", id),
                ("$no", i + 1),
                ("$kind", kind),
                ("$cat", l.Category.ToString()),
                ("$code", l.Code),
                ("$name", l.Name),
                ("$part", l.PartNumber),
                ("$unit", l.Unit),
                ("$qty", l.QuantityScaled),
                ("$price", l.UnitPriceMinor),
                ("$discount", l.DiscountMinor),
                ("$total", LineTotal(l)),
                ("$mode", l.LaborMode?.ToString()),
                ("$minutes", l.LaborMinutes),
                ("$rate", l.HourlyRateMinor),
                ("$vendor", vendorId),
                ("$addition", additionId)
            );
        }

        // Copies the draft with the new order id and every addition reference moved to the new
        // addition row ids, so Approved still pairs lines with their additions.
        var saved = draft with
        {
            Id = id,
            Lines = draft.Lines.Select(l => l with { AdditionId = l.AdditionId is { } old && additionIds.TryGetValue(old, out var m) ? m : null }).ToArray(),
            Additions = draft.Additions.Select(a => a with { Id = a.Id is { } old && additionIds.TryGetValue(old, out var m) ? m : null }).ToArray(),
        };
        // The quote is recomputed on the remapped draft and overwrites the provisional totals
        // written earlier.
        var final = BuildQuote(saved, new(false, false, false, 0.05m, 0));
        Exec(
            db,
            tx,
            "UPDATE work_orders SET subtotal_minor=$subtotal,total_minor=$total WHERE id=$id",
            ("$subtotal", final.SubtotalMinor),
            ("$total", final.TotalMinor),
            ("$id", id)
        );
        // The customer snapshot uses default serializer options, so its property names keep their
        // C# casing. The model uses the web options.
        Exec(
            db,
            tx,
            "INSERT INTO estimates(work_order_id,version,issued_on,expires_on,customer_snapshot_json,model_json) VALUES($id,$version,$date,$expires,$customer,$model)",
            ("$id", id),
            ("$version", revision),
            ("$date", FormatDate(draft.OrderDate)),
            ("$expires", FormatDate(draft.EstimateExpiresOn)),
            ("$customer", JsonSerializer.Serialize(new { draft.CustomerId, draft.VehicleId })),
            ("$model", JsonSerializer.Serialize(saved, JsonOptions))
        );
        // Removing the cached quote makes GetWorkOrderAsync report no LastQuote, so
        // CreatePrintSnapshotAsync prices from the draft again.
        Exec(db, tx, "DELETE FROM app_settings WHERE key=$key", ("$key", $"v02-quote:{id}"));
        tx.Commit();
        return Task.FromResult(id);
    }

    /// <summary>
    /// Deletes an order only while its workflow status is Estimate and it has no payments. Child
    /// rows in seven tables go first, consents before additions, then the header, all in one
    /// transaction.
    /// </summary>
    public Task DeleteDraftWorkOrderAsync(
        long id,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        if (
            Scalar(
                db,
                tx,
                "SELECT count(*) FROM work_orders WHERE id=$id AND workflow_status='Estimate'",
                ("$id", id)
            ) != 1
            || Scalar(
                db,
                tx,
                "SELECT count(*) FROM payments WHERE work_order_id=$id",
                ("$id", id)
            ) > 0
        )
        {
            throw new InvalidOperationException("只可刪未同意且未付款草稿");
        }

        foreach (
            var t in new[]
            {
                "customer_consents",
                "work_order_lines",
                "work_order_additions",
                "estimates",
                "receivables",
                "print_snapshots",
                "work_order_events",
            }
        )
        {
            // Table names come only from the fixed array above; the id is still bound as a
            // parameter.
            Exec(db, tx, $"DELETE FROM {t} WHERE work_order_id=$id", ("$id", id));
        }

        Exec(db, tx, "DELETE FROM work_orders WHERE id=$id", ("$id", id));
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves an order from an expected status to a next one. WorkOrderTransitions.Move is called
    /// before any database work, so if it throws nothing is opened. The UPDATE matches only while
    /// the stored status still equals expected, so a concurrent change or an unknown id leaves zero
    /// rows and throws. A Transition event is logged in the same transaction.
    /// </summary>
    public Task TransitionWorkOrderAsync(
        long id,
        WorkOrderStatus expected,
        WorkOrderStatus next,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        WorkOrderTransitions.Move(expected, next);
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        // Settled needs a receivable with nothing due. A missing receivable fails this check too.
        if (
            next == WorkOrderStatus.Settled
            && Scalar(
                db,
                tx,
                "SELECT count(*) FROM receivables WHERE work_order_id=$id AND due_minor=0",
                ("$id", id)
            ) != 1
        )
        {
            throw new InvalidOperationException("應收未清");
        }

        // The legacy status column gets a mapped name for AwaitingCheckout, Cancelled and
        // Accepted, and the workflow name for every other status.
        var legacy =
            next == WorkOrderStatus.AwaitingCheckout ? "Completed"
            : next == WorkOrderStatus.Cancelled ? "Void"
            : next == WorkOrderStatus.Accepted ? "Estimate"
            : next.ToString();
        if (
            Exec(
                db,
                tx,
                "UPDATE work_orders SET workflow_status=$next,status=$legacy WHERE id=$id AND workflow_status=$expected",
                ("$next", next.ToString()),
                ("$legacy", legacy),
                ("$id", id),
                ("$expected", expected.ToString())
            ) != 1
        )
        {
            throw new InvalidOperationException("工單狀態已改變");
        }

        // The event JSON uses default serializer options, so From and To are written as the enums'
        // numeric values.
        Exec(
            db,
            tx,
            "INSERT INTO work_order_events(work_order_id,action,occurred_at,change_json) VALUES($id,$action,$at,$json)",
            ("$id", id),
            ("$action", "Transition"),
            ("$at", DateTimeOffset.UtcNow.ToString("O")),
            (
                "$json",
                JsonSerializer.Serialize(new { From = expected, To = next })
            )
        );
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pages through a combined catalog of service items and parts. A CTE labels each source with a
    /// fixed kind string. The count and page queries share one WHERE clause and parameter set, so
    /// the total matches the filter. Service items sort before parts, then by code and id; page 3
    /// with size 20 reads from offset 40.
    /// </summary>
    public Task<CatalogPage> SearchCatalogAsync(
        CatalogSearchQuery query,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (query.Page < 1 || query.PageSize is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(query));
        }

        using var db = OpenV02();
        // A null, empty or literal all-kinds label disables the kind filter. Blank text disables
        // the text filter; otherwise code or name must contain the escaped text.
        var where =
            " WHERE ($kind IS NULL OR $kind='' OR $kind='全部' OR kind=$kind) AND ($empty=1 OR code LIKE $like ESCAPE '\\' OR name LIKE $like ESCAPE '\\')";
        // A part's NULL unit becomes an empty string, so GetString can read every row.
        var source =
            "WITH catalog AS (SELECT id,'項目' kind,code,name,unit,default_labor_minor price FROM service_items UNION ALL SELECT id,'零件',code,name,coalesce(unit,''),default_price_minor FROM parts)";
        var args = new[]
        {
            ("$kind", (object?)query.Kind),
            ("$empty", string.IsNullOrWhiteSpace(query.Text) ? 1 : 0),
            ("$like", "%" + Escape(query.Text.Trim()) + "%"),
        };
        var total = (int)
            Scalar(db, null, source + " SELECT count(*) FROM catalog" + where, args);
        using var c = Cmd(
            db,
            null,
            source
                + " SELECT id,kind,code,name,unit,price FROM catalog"
                + where
                + " ORDER BY CASE WHEN kind='項目' THEN 0 ELSE 1 END,code,id LIMIT $limit OFFSET $offset",
            args.Concat(
                    new[]
                    {
                        ("$limit", (object?)query.PageSize),
                        (
                            "$offset",
                            checked((query.Page - 1) * query.PageSize)
                        ),
                    }
                )
                .ToArray()
        );
        var rows = new List<CatalogRow>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            rows.Add(
                new CatalogRow(
                    r.GetInt64(0),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3),
                    r.GetString(4),
                    r.GetInt64(5)
                )
            );
        }

        return Task.FromResult(
            new CatalogPage(rows, total, query.Page, query.PageSize)
        );
    }

    /// <summary>
    /// Prices an order with the caller's options and records the result. Loading and pricing happen
    /// before the transaction. Inside it, the stored revision must still equal the loaded one, so a
    /// save in between throws, and a row deleted meanwhile reads as revision 0 and fails the same
    /// way. The receivable is upserted with due equal to total minus paid, the header totals and
    /// tax are updated, and the quote is cached for GetWorkOrderAsync.
    /// </summary>
    public async Task<CheckoutQuote> QuoteCheckoutAsync(
        long workOrderId,
        CheckoutOptions options,
        CancellationToken cancellationToken = default
    )
    {
        var order =
            await GetWorkOrderAsync(workOrderId, cancellationToken)
            ?? throw new InvalidOperationException("找不到工單");
        var quote = BuildQuote(order.Draft, options);
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        if (
            Scalar(
                db,
                tx,
                "SELECT revision FROM work_orders WHERE id=$id",
                ("$id", workOrderId)
            ) != order.Revision
        )
        {
            throw new InvalidOperationException("工單版本已變更，請重新試算");
        }

        // coalesce turns an order with no payments into 0 rather than NULL.
        var paid = Scalar(
            db,
            tx,
            "SELECT coalesce(sum(amount_minor),0) FROM payments WHERE work_order_id=$id",
            ("$id", workOrderId)
        );
        // A quote below the money already taken is refused, so due is never written negative here.
        if (paid > quote.TotalMinor)
        {
            throw new InvalidOperationException("新計價低於已收款");
        }

        // The conflict target keeps one receivable per order and updates it in place on every
        // quote.
        Exec(
            db,
            tx,
            "INSERT INTO receivables(work_order_id,total_minor,paid_minor,due_minor,updated_at) VALUES($id,$total,$paid,$due,$at) ON CONFLICT(work_order_id) DO UPDATE SET total_minor=excluded.total_minor,paid_minor=excluded.paid_minor,due_minor=excluded.due_minor,updated_at=excluded.updated_at",
            ("$id", workOrderId),
            ("$total", quote.TotalMinor),
            ("$paid", paid),
            ("$due", quote.TotalMinor - paid),
            ("$at", DateTimeOffset.UtcNow.ToString("O"))
        );
        Exec(
            db,
            tx,
            "UPDATE work_orders SET subtotal_minor=$subtotal,tax_minor=$tax,total_minor=$total WHERE id=$id",
            ("$subtotal", quote.SubtotalMinor),
            ("$tax", quote.TaxMinor),
            ("$total", quote.TotalMinor),
            ("$id", workOrderId)
        );
        Exec(
            db,
            tx,
            "INSERT INTO app_settings(key,value_json) VALUES($key,$json) ON CONFLICT(key) DO UPDATE SET value_json=excluded.value_json",
            ("$key", $"v02-quote:{workOrderId}"),
            ("$json", JsonSerializer.Serialize(quote, JsonOptions))
        );
        tx.Commit();
        return quote;
    }

    /// <summary>
    /// Records one payment against a quoted order. The receivable must exist, and only
    /// QuoteCheckoutAsync creates one. CheckoutPricing.Remaining receives the total, the amount
    /// already paid as a one-element array (empty when nothing is paid), and the new amount, and
    /// returns the new due. The payment row and the receivable update share one transaction.
    /// </summary>
    public Task<ReceivableResult> RecordPaymentAsync(
        long workOrderId,
        string method,
        long amountMinor,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(method))
        {
            throw new ArgumentException("付款方式不可空白");
        }

        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        long total;
        long paid;
        using (
            var c = Cmd(
                db,
                tx,
                "SELECT total_minor,paid_minor FROM receivables WHERE work_order_id=$id",
                ("$id", workOrderId)
            )
        )
        using (var r = c.ExecuteReader())
        {
            if (!r.Read())
            {
                throw new InvalidOperationException("請先結帳試算");
            }

            total = r.GetInt64(0);
            paid = r.GetInt64(1);
        }

        var due = CheckoutPricing.Remaining(
            total,
            paid > 0 ? new[] { paid } : Array.Empty<long>(),
            amountMinor
        );
        // paid_on and received_at receive the same timestamp, and the method text is stored
        // trimmed.
        Exec(
            db,
            tx,
            "INSERT INTO payments(work_order_id,paid_on,received_at,method,amount_minor) VALUES($id,$at,$at,$method,$amount)",
            ("$id", workOrderId),
            ("$at", DateTimeOffset.UtcNow.ToString("O")),
            ("$method", method.Trim()),
            ("$amount", amountMinor)
        );
        // paid_minor is derived back as total minus the returned due. With a total of 5000 and a
        // returned due of 2000, it becomes 3000.
        Exec(
            db,
            tx,
            "UPDATE receivables SET paid_minor=$paid,due_minor=$due,updated_at=$at WHERE work_order_id=$id",
            ("$paid", total - due),
            ("$due", due),
            ("$at", DateTimeOffset.UtcNow.ToString("O")),
            ("$id", workOrderId)
        );
        tx.Commit();
        return Task.FromResult(new ReceivableResult(workOrderId, total, total - due, due));
    }

    /// <summary>
    /// Builds and stores a printable snapshot of one order as an Estimate, WorkOrder or Receipt. It
    /// uses the cached quote when present; otherwise it prices the draft with the fixed default
    /// options.
    /// </summary>
    public async Task<PrintSnapshot> CreatePrintSnapshotAsync(
        long workOrderId,
        string kind,
        CancellationToken cancellationToken = default
    )
    {
        if (kind is not ("Estimate" or "WorkOrder" or "Receipt"))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        var order =
            await GetWorkOrderAsync(workOrderId, cancellationToken)
            ?? throw new InvalidOperationException("找不到工單");
        var quote =
            order.LastQuote
            ?? BuildQuote(order.Draft, new(false, false, false, 0.05m, 0));
        using var db = OpenV02();
        string customerName,
            customerAddress,
            plate,
            vin;
        // Customer and vehicle are looked up by the ids recorded on the order, with no check that
        // the customer still owns the vehicle.
        using (
            var customerCommand = Cmd(
                db,
                null,
                "SELECT c.name,c.address,v.plate,v.vin FROM customers c JOIN vehicles v ON v.id=$vehicle WHERE c.id=$customer",
                ("$vehicle", order.Draft.VehicleId),
                ("$customer", order.Draft.CustomerId)
            )
        )
        using (var customerReader = customerCommand.ExecuteReader())
        {
            if (!customerReader.Read())
            {
                throw new InvalidOperationException("車主資料不存在");
            }

            customerName = customerReader.GetString(0);
            customerAddress = Text(customerReader, 1);
            plate = customerReader.GetString(2);
            vin = Text(customerReader, 3);
        }

        // Only approved lines are printed, renumbered from 1 after filtering. A printed number can
        // therefore differ from the stored line_no while additions are pending.
        var lines = order.Draft.Lines.Where(l => Approved(order.Draft, l))
        .Select(
            (l, i) =>
                new WorkOrderLineDocument(
                    i + 1,
                    l.Category.ToString(),
                    l.Name,
                    l.Unit,
                    l.QuantityScaled,
                    l.UnitPriceMinor,
                    l.DiscountMinor,
                    LineTotal(l)
                )
        )
        .ToArray();
        var document = new WorkOrderDocument(
            order.Draft.Number,
            order.Status,
            order.Draft.OrderDate,
            customerName,
            customerAddress,
            plate,
            lines,
            new(
                quote.SubtotalMinor,
                quote.DiscountMinor,
                quote.TaxMinor,
                quote.TotalMinor
            ),
            order.Revision,
            vin,
            order.Draft.Diagnosis,
            order.Draft.RepairDescription,
            order.Draft.EstimateExpiresOn,
            order.Draft.SignatureLabel,
            order.Draft.AdditionalWorkNotice
        );
        var snapshot = new PrintSnapshot(
            workOrderId,
            kind,
            order.Revision,
            document,
            DateTimeOffset.UtcNow,
            quote
        );
        // A single insert without a transaction. The rates are written as invariant-culture text,
        // so the decimal separator is always a dot.
        Exec(
            db,
            null,
            "INSERT INTO print_snapshots(work_order_id,document_kind,revision,model_json,created_at,schema_version,tax_rate,card_rate,tax_rounding_minor,card_rounding_minor) VALUES($id,$kind,$rev,$json,$at,4,$taxrate,$cardrate,$tax,$card)",
            ("$id", workOrderId),
            ("$kind", kind),
            ("$rev", order.Revision),
            ("$json", JsonSerializer.Serialize(snapshot, JsonOptions)),
            ("$at", snapshot.CreatedAt.ToString("O")),
            (
                "$taxrate",
                quote.TaxRate.ToString(CultureInfo.InvariantCulture)
            ),
            (
                "$cardrate",
                quote.CardRate.ToString(CultureInfo.InvariantCulture)
            ),
            ("$tax", quote.TaxMinor),
            ("$card", quote.CardSurchargeMinor)
        );
        return snapshot;
    }


    /// <summary>
    /// Both import members always throw NotSupportedException here; being virtual, they can be
    /// overridden by a derived class.
    /// </summary>
    public virtual Task<ImportDrillResult> DrillImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) => throw new NotSupportedException("請使用 VelleTix.Import 的正式服務");

    public virtual Task<ImportCommitResult> CommitDrilledImportAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException("請使用 VelleTix.Import 的正式服務");

    /// <summary>
    /// Overwrites VIN, make, model, year and color of one vehicle, and a null field clears its
    /// column. Throws when no vehicle row matches.
    /// </summary>
    public Task UpdateVehicleDetailsAsync(VehicleDetailsEditor editor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank VIN becomes NULL. Otherwise it is trimmed and upper-cased before the check
        // below.
        var vin = string.IsNullOrWhiteSpace(editor.Vin) ? null : editor.Vin.Trim().ToUpperInvariant();
        // After upper-casing, the VIN must be exactly 17 ASCII letters or digits without I, O or
        // Q.
        if (vin is not null && (vin.Length != 17 || vin.Any(c => !char.IsAsciiLetterOrDigit(c) || c is 'I' or 'O' or 'Q'))) throw new ArgumentException("VIN 必須為 17 碼英數字，且不含 I、O、Q");
        // A null ModelYear does not match the range pattern, so it passes and is stored as NULL.
        if (editor.ModelYear is < 1886 or > 2200) throw new ArgumentOutOfRangeException(nameof(editor));
        using var db = OpenV02();
        if (Exec(db,null,"UPDATE vehicles SET vin=$vin,make=$make,model=$model,model_year=$year,color=$color WHERE id=$id",
            ("$vin",vin),("$make",editor.Make?.Trim()),("$model",editor.Model?.Trim()),("$year",editor.ModelYear),("$color",editor.Color?.Trim()),("$id",editor.VehicleId)) != 1)
            throw new InvalidOperationException("找不到車輛");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hands a vehicle to another customer from an effective date, in one transaction. The new
    /// customer must exist and differ from the current one.
    /// </summary>
    public Task TransferVehicleAsync(long vehicleId, long newCustomerId, DateOnly effectiveOn, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        if (Scalar(db,tx,"SELECT count(*) FROM customers WHERE id=$id",("$id",newCustomerId)) != 1) throw new ArgumentException("找不到新車主");
        long oldCustomerId;
        using (var c = Cmd(db,tx,"SELECT current_customer_id FROM vehicles WHERE id=$id",("$id",vehicleId))) oldCustomerId = c.ExecuteScalar() is long v ? v : throw new ArgumentException("找不到車輛");
        if (oldCustomerId == newCustomerId) throw new ArgumentException("新舊車主相同");
        // The effective date must lie after the same placeholder start, so it also passes the
        // later start check for a period created here.
        if (effectiveOn <= new DateOnly(1900,1,1)) throw new ArgumentException("過戶日期須晚於 1900-01-01");
        var start = FormatDate(effectiveOn)!;
        // With no open ownership period, one is first created for the current owner with a fixed
        // placeholder start date, so there is always a period to close.
        if (Scalar(db,tx,"SELECT count(*) FROM vehicle_ownerships WHERE vehicle_id=$id AND end_date IS NULL",("$id",vehicleId)) == 0)
            Exec(db,tx,"INSERT INTO vehicle_ownerships(vehicle_id,customer_id,start_date,source_note) VALUES($vehicle,$customer,'1900-01-01','原車主起日待確認')",("$vehicle",vehicleId),("$customer",oldCustomerId));
        // The effective date must be later than the open period's start date.
        using (var c = Cmd(db,tx,"SELECT start_date FROM vehicle_ownerships WHERE vehicle_id=$id AND end_date IS NULL",("$id",vehicleId)))
            if (c.ExecuteScalar() is string currentStart && ParseDate(currentStart) >= effectiveOn) throw new ArgumentException("過戶日期須晚於原車主起日");
        // Every open period of the vehicle ends the day before the effective date, and the new
        // period starts on it, so the two never overlap.
        Exec(db,tx,"UPDATE vehicle_ownerships SET end_date=$end WHERE vehicle_id=$id AND end_date IS NULL",("$end",FormatDate(effectiveOn.AddDays(-1))),("$id",vehicleId));
        Exec(db,tx,"INSERT INTO vehicle_ownerships(vehicle_id,customer_id,start_date,source_note) VALUES($vehicle,$customer,$date,'店家手動過戶')",("$vehicle",vehicleId),("$customer",newCustomerId),("$date",start));
        // The vehicle's current customer is switched last, inside the same transaction as the
        // ownership rows.
        Exec(db,tx,"UPDATE vehicles SET current_customer_id=$customer WHERE id=$id",("$customer",newCustomerId),("$id",vehicleId));
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists work orders a page at a time, newest first, with plate, due amount (the total when no
    /// receivable exists) and promised delivery date. The total comes from a separate count over
    /// all work orders.
    /// </summary>
    public Task<WorkOrderPage> SearchWorkOrdersAsync(
        int page = 1,
        int pageSize = 30,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (page < 1 || pageSize is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(page));
        }

        using var db = OpenV02();
        var total = checked((int)Scalar(db,null,"SELECT count(*) FROM work_orders"));
        // The offset is (page − 1) × pageSize under checked, so page 2 of 30 reads from offset 30.
        using var c = Cmd(
            db,
            null,
            "SELECT w.id,w.number,w.workflow_status,w.order_date,w.total_minor,coalesce(r.due_minor,w.total_minor),v.plate,w.promised_delivery_on FROM work_orders w JOIN vehicles v ON v.id=w.vehicle_id LEFT JOIN receivables r ON r.work_order_id=w.id ORDER BY w.order_date DESC,w.id DESC LIMIT $limit OFFSET $offset",
            ("$limit", pageSize),
            ("$offset", checked((page - 1) * pageSize))
        );
        var rows = new List<WorkOrderListRow>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            rows.Add(
                new WorkOrderListRow(
                    new WorkOrderSummary(
                        r.GetInt64(0),
                        r.GetString(1),
                        Enum.Parse<WorkOrderStatus>(r.GetString(2)),
                        ParseDate(r.GetString(3)),
                        r.GetInt64(4),
                        r.GetInt64(5)
                    ),
                    r.GetString(6),
                    ParseNullableDate(Text(r, 7))
                )
            );
        }

        return Task.FromResult(
            new WorkOrderPage(rows, total, page, pageSize)
        );
    }

    /// <summary>
    /// Returns the order's receivable, or null when none exists, as for an order never quoted or
    /// edited since its last quote.
    /// </summary>
    public Task<ReceivableResult?> GetReceivableAsync(
        long workOrderId,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var c = Cmd(
            db,
            null,
            "SELECT total_minor,paid_minor,due_minor FROM receivables WHERE work_order_id=$id",
            ("$id", workOrderId)
        );
        using var r = c.ExecuteReader();
        return Task.FromResult(
            r.Read()
                ? new ReceivableResult(
                    workOrderId,
                    r.GetInt64(0),
                    r.GetInt64(1),
                    r.GetInt64(2)
                )
                : null
        );
    }

    /// <summary>
    /// Lists orders awaiting checkout whose promised delivery date equals today, in id order. Each
    /// row's delivery date is the passed date, which the filter guarantees.
    /// </summary>
    public Task<IReadOnlyList<WorkOrderListRow>> GetTodayDeliveryOrdersAsync(
        DateOnly today,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var c = Cmd(db,null,
            "SELECT w.id,w.number,w.workflow_status,w.order_date,w.total_minor,coalesce(r.due_minor,w.total_minor),v.plate FROM work_orders w JOIN vehicles v ON v.id=w.vehicle_id LEFT JOIN receivables r ON r.work_order_id=w.id WHERE w.workflow_status='AwaitingCheckout' AND w.promised_delivery_on=$today ORDER BY w.id",
            ("$today",FormatDate(today)));
        var rows = new List<WorkOrderListRow>();
        using var r = c.ExecuteReader();
        while (r.Read()) rows.Add(new WorkOrderListRow(new WorkOrderSummary(r.GetInt64(0),r.GetString(1),Enum.Parse<WorkOrderStatus>(r.GetString(2)),ParseDate(r.GetString(3)),r.GetInt64(4),r.GetInt64(5)),r.GetString(6),today));
        return Task.FromResult<IReadOnlyList<WorkOrderListRow>>(rows);
    }
    /// <summary>
    /// Returns part ids marked for default use with a service item, in stored line order. An
    /// unknown service id gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<long>> GetSuggestedPartIdsAsync(
        long serviceItemId,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var c = Cmd(
            db,
            null,
            "SELECT part_id FROM service_parts WHERE service_id=$id AND default_use=1 ORDER BY line_no",
            ("$id", serviceItemId)
        );
        var ids = new List<long>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            ids.Add(r.GetInt64(0));
        }

        return Task.FromResult<IReadOnlyList<long>>(ids);
    }

    /// <summary>
    /// Returns the same suggested parts as catalog rows. They carry the same kind label and
    /// empty-string unit as the part rows of SearchCatalogAsync.
    /// </summary>
    public Task<IReadOnlyList<CatalogRow>> GetSuggestedPartsAsync(
        long serviceItemId,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var c = Cmd(
            db,
            null,
            "SELECT p.id,'零件',p.code,p.name,coalesce(p.unit,''),p.default_price_minor FROM service_parts sp JOIN parts p ON p.id=sp.part_id WHERE sp.service_id=$id AND sp.default_use=1 ORDER BY sp.line_no",
            ("$id", serviceItemId)
        );
        var rows = new List<CatalogRow>();
        using var r = c.ExecuteReader();
        while (r.Read())
            rows.Add(
                new CatalogRow(
                    r.GetInt64(0),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3),
                    r.GetString(4),
                    r.GetInt64(5)
                )
            );
        return Task.FromResult<IReadOnlyList<CatalogRow>>(rows);
    }

    /// <summary>
    /// Replaces a service item's suggested parts in one transaction. An unknown service id or part
    /// id throws and rolls back, leaving the earlier set intact, and an empty list clears the set.
    /// </summary>
    public Task SaveSuggestedPartIdsAsync(
        long serviceItemId,
        IReadOnlyList<long> partIds,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var db = OpenV02();
        using var tx = db.BeginTransaction();
        if (
            Scalar(
                db,
                tx,
                "SELECT count(*) FROM service_items WHERE id=$id",
                ("$id", serviceItemId)
            ) != 1
        )
        {
            throw new ArgumentException("找不到目錄項目");
        }

        // Deleting first makes the saved set exactly partIds, with no rows left over from before.
        Exec(
            db,
            tx,
            "DELETE FROM service_parts WHERE service_id=$id",
            ("$id", serviceItemId)
        );
        var lineNo = 0;
        // Distinct keeps the first occurrence of each id, in order, so duplicates never get a
        // second line.
        foreach (var partId in partIds.Distinct())
        {
            using var cPrice = Cmd(
                db,
                tx,
                "SELECT default_price_minor FROM parts WHERE id=$id",
                ("$id", partId)
            );
            // A part id with no row yields null here and aborts the save.
            if (cPrice.ExecuteScalar() is not long price)
            {
                throw new ArgumentException("找不到建議零件");
            }

            // Line numbers run 1, 2, 3… in list order. Each row copies the part's current default
            // price at save time.
            Exec(
                db,
                tx,
                "INSERT INTO service_parts(service_id,part_id,line_no,qty_scaled,unit_price_minor,default_use) VALUES($service,$part,$line,1000,$price,1)",
                ("$service", serviceItemId),
                ("$part", partId),
                ("$line", ++lineNo),
                ("$price", price)
            );
        }

        tx.Commit();
        return Task.CompletedTask;
    }
}
