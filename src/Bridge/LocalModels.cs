/*
 * Defines the data shapes sent to and read from a JSON service using System.Text.Json, with each
 * property tied by JsonPropertyName to a snake_case key. Response classes wrap lists or single
 * objects under one top-level key, and payload classes carry request bodies for stock purchases,
 * orders, added items, payment and renaming. Property initializers give the value a property keeps
 * when its key is missing on read, or when the caller leaves it unset before write. Most lists
 * start empty so they can be looped over without a null check, but some start as null and need
 * one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace evvoVik.Bridge
{
    /// <summary>
    /// Items, categories and units each stay an empty list when their key is missing from the
    /// response, but they become null if the key is present with a JSON null value.
    /// </summary>
    public class StockListResponse
    {
        [JsonPropertyName("items")]
        public List<StockItemDto> Items { get; set; } = new();

        [JsonPropertyName("categories")]
        public List<StockCategoryDto> Categories { get; set; } = new();

        [JsonPropertyName("units")]
        public List<string> Units { get; set; } = new();
    }

    /// <summary>
    /// Category starts as a fresh DTO, so a response without a "category" key still gives a
    /// non-null object with default fields.
    /// </summary>
    public class StockCategoryResponse
    {
        [JsonPropertyName("category")]
        public StockCategoryDto Category { get; set; } = new();
    }

    /// <summary>
    /// Qty and Rate are decimal, so a value such as 0.1 is held exactly rather than as a nearby
    /// binary fraction, as a double would hold it.
    /// </summary>
    public class StockPurchaseLine
    {
        [JsonPropertyName("stock_item_id")]
        public int StockItemId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("qty")]
        public decimal Qty { get; set; }

        [JsonPropertyName("rate")]
        public decimal Rate { get; set; }
    }

    public class StockPurchasePayload
    {
        [JsonPropertyName("supplier")]
        public string Supplier { get; set; } = "";

        [JsonPropertyName("invoice_no")]
        public string InvoiceNo { get; set; } = "";

        /// <summary>
        /// The purchase date travels as plain text and no format is checked here, so the caller
        /// must write it in whatever form the service reads.
        /// </summary>
        [JsonPropertyName("purchase_date")]
        public string PurchaseDate { get; set; } = "";

        [JsonPropertyName("note")]
        public string Note { get; set; } = "";

        [JsonPropertyName("lines")]
        public List<StockPurchaseLine> Lines { get; set; } = new();
    }

    public class EmployeeListResponse
    {
        [JsonPropertyName("employees")]
        public List<EmployeeDto> Employees { get; set; } = new();
    }

    /// <summary>
    /// A settings key that is missing keeps the default written here: thermal print type, a4 page,
    /// portrait orientation and 80mm width.
    /// </summary>
    public class OutletSettingsDto
    {
        [JsonPropertyName("outlet_id")]
        public int OutletId { get; set; }
        
        [JsonPropertyName("outlet_name")]
        public string OutletName { get; set; } = "";
        
        [JsonPropertyName("outlet_phone")]
        public string OutletPhone { get; set; } = "";
        
        [JsonPropertyName("print_type")]
        public string PrintType { get; set; } = "thermal";
        
        [JsonPropertyName("page_size")]
        public string PageSize { get; set; } = "a4";
        
        [JsonPropertyName("orientation")]
        public string Orientation { get; set; } = "portrait";
        
        [JsonPropertyName("thermal_width")]
        public string ThermalWidth { get; set; } = "80mm";
        
        [JsonPropertyName("printer_name")]
        public string PrinterName { get; set; } = "";
        
        [JsonPropertyName("kot_printer_name")]
        public string KotPrinterName { get; set; } = "";
        
        /// <summary>
        /// Unlike the other lists in these classes, KotPrinters and TableIcons start as null, so
        /// code reading them must check for null. A missing key stays distinct from an empty list.
        /// </summary>
        [JsonPropertyName("kot_printers")]
        public List<KotPrinterDto> KotPrinters { get; set; } = null;
        
        [JsonPropertyName("table_icons")]
        public TableIconsDto TableIcons { get; set; } = null;

        [JsonPropertyName("view_mode")]
        public string ViewMode { get; set; } = "";
    }

    public class TableIconsDto
    {
        [JsonPropertyName("empty")]
        public string Empty { get; set; } = "";
        
        [JsonPropertyName("booked")]
        public string Booked { get; set; } = "";
        
        [JsonPropertyName("billed")]
        public string Billed { get; set; } = "";
        
        [JsonPropertyName("kot")]
        public string Kot { get; set; } = "";
    }

    /// <summary>
    /// kot_printers can come both at the top level here and inside the nested settings object, and
    /// both start as null.
    /// </summary>
    public class SettingsResponse
    {
        [JsonPropertyName("settings")]
        public OutletSettingsDto Settings { get; set; } = new();

        [JsonPropertyName("kot_printers")]
        public List<KotPrinterDto> KotPrinters { get; set; } = null;
    }

    /// <summary>
    /// The response can carry a list of printers, a single printer, or both. The list starts empty
    /// and the single entry starts as null.
    /// </summary>
    public class KotPrinterListResponse
    {
        [JsonPropertyName("kot_printers")]
        public List<KotPrinterDto> KotPrinters { get; set; } = new();

        [JsonPropertyName("kot_printer")]
        public KotPrinterDto KotPrinter { get; set; } = null;
    }

    public class PrinterListResponse
    {
        [JsonPropertyName("printers")]
        public List<PrinterDto> Printers { get; set; } = new();

        /// <summary>
        /// Suggested has no initializer, so it is null when the key is missing.
        /// </summary>
        [JsonPropertyName("suggested")]
        public string Suggested { get; set; }
    }

    public class OrderResponse
    {
        /// <summary>
        /// Order has no initializer and is null if the response has no "order" key.
        /// </summary>
        [JsonPropertyName("order")]
        public OrderDto Order { get; set; }
    }

    public class LiveOrdersResponse
    {
        [JsonPropertyName("orders")]
        public List<OrderDto> Orders { get; set; } = new();
    }

    /// <summary>
    /// Unless set, a new order goes out with channel "pos", type "dine_in", accepted false and
    /// import false.
    /// </summary>
    public class CreateOrderPayload
    {
        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "pos";
        
        [JsonPropertyName("type")]
        public string Type { get; set; } = "dine_in";
        
        /// <summary>
        /// TableId is nullable but TableNo is a plain int, so an unset table number goes out as 0
        /// rather than as null.
        /// </summary>
        [JsonPropertyName("table_id")]
        public int? TableId { get; set; }
        
        [JsonPropertyName("table_no")]
        public int TableNo { get; set; } = 0;
        
        [JsonPropertyName("section")]
        public string Section { get; set; } = null;

        [JsonPropertyName("order_no")]
        public string OrderNo { get; set; } = null;
        
        [JsonPropertyName("items")]
        public List<OrderLinePayload> Items { get; set; } = new();

        [JsonPropertyName("accepted")]
        public bool Accepted { get; set; } = false;

        [JsonPropertyName("status")]
        public string Status { get; set; } = null;

        /// <summary>
        /// Import, OpenedAt, ExternalId, Payment and Total are extra fields a caller can fill. They
        /// keep their defaults (false, null or 0) when left alone.
        /// </summary>
        [JsonPropertyName("import")]
        public bool Import { get; set; } = false;

        [JsonPropertyName("opened_at")]
        public string OpenedAt { get; set; } = null;

        [JsonPropertyName("external_id")]
        public string ExternalId { get; set; } = null;

        [JsonPropertyName("payment")]
        public string Payment { get; set; } = null;

        [JsonPropertyName("total")]
        public decimal Total { get; set; } = 0;
        
        [JsonPropertyName("waiter_name")]
        public string WaiterName { get; set; }
        
        [JsonPropertyName("captain_code")]
        public string CaptainCode { get; set; }

        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; }

        [JsonPropertyName("customer_phone")]
        public string CustomerPhone { get; set; }

        [JsonPropertyName("offer_id")]
        public int? OfferId { get; set; }

        /// <summary>
        /// TicketNo defaults to 0 when the caller does not set it.
        /// </summary>
        [JsonPropertyName("ticket_no")]
        public int TicketNo { get; set; } = 0;
    }

    /// <summary>
    /// Here TicketNo has no initializer, but as an int it still defaults to 0.
    /// </summary>
    public class AddItemsPayload
    {
        [JsonPropertyName("ticket_no")]
        public int TicketNo { get; set; }
        
        [JsonPropertyName("items")]
        public List<OrderLinePayload> Items { get; set; } = new();
        
        [JsonPropertyName("waiter_name")]
        public string WaiterName { get; set; }
        
        [JsonPropertyName("captain_code")]
        public string CaptainCode { get; set; }

        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; }

        [JsonPropertyName("customer_phone")]
        public string CustomerPhone { get; set; }

        [JsonPropertyName("offer_id")]
        public int? OfferId { get; set; }

        /// <summary>
        /// Unlike in CreateOrderPayload, both TableId and TableNo are nullable here, so an unset
        /// table number goes out as null rather than 0.
        /// </summary>
        [JsonPropertyName("table_id")]
        public int? TableId { get; set; }

        [JsonPropertyName("table_no")]
        public int? TableNo { get; set; }

        /// <summary>
        /// UpdateKot starts true, so the flag is sent as true unless the caller turns it off.
        /// </summary>
        [JsonPropertyName("update_kot")]
        public bool UpdateKot { get; set; } = true;
    }

    /// <summary>
    /// Payment defaults to "cash" and DiscountType to "pct". DiscountValue and DiscountPct are
    /// separate fields, and both are sent on every request.
    /// </summary>
    public class PayPayload
    {
        [JsonPropertyName("payment")]
        public string Payment { get; set; } = "cash";
        
        [JsonPropertyName("discount_type")]
        public string DiscountType { get; set; } = "pct";
        
        [JsonPropertyName("discount_value")]
        public decimal DiscountValue { get; set; } = 0;
        
        [JsonPropertyName("discount_pct")]
        public decimal DiscountPct { get; set; } = 0;
        
        [JsonPropertyName("delivery_charge")]
        public decimal DeliveryCharge { get; set; } = 0;

        /// <summary>
        /// Because of JsonIgnore, KeepTaxPct is never written to or read from JSON. It exists only
        /// in the process and never reaches the service.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool KeepTaxPct { get; set; } = false;
        
        [JsonPropertyName("tax_pct")]
        public decimal TaxPct { get; set; } = 0;
        
        // Rounding adjustment
        [JsonPropertyName("round_off")]
        public decimal RoundOff { get; set; } = 0;
        
        /// <summary>
        /// Loyalty defaults to false, so it is sent as false unless set.
        /// </summary>
        [JsonPropertyName("loyalty")]
        public bool Loyalty { get; set; } = false;
        
        [JsonPropertyName("waiter_name")]
        public string WaiterName { get; set; }
        
        [JsonPropertyName("table_id")]
        public int? TableId { get; set; }
        
        [JsonPropertyName("table_no")]
        public int? TableNo { get; set; }
    }

    public class RenameSectionPayload
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Seats is nullable and starts as null, while No is a plain int that defaults to 0.
    /// </summary>
    public class RenameTablePayload
    {
        [JsonPropertyName("no")]
        public int No { get; set; }
        
        [JsonPropertyName("seats")]
        public int? Seats { get; set; } = null;
    }
}
