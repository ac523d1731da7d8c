// Stand-in for the shop's site: the accounts, catalog and orders it serves, seeded from data.json
// and kept in memory. Callers hold the lock on the store.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ShopSite;

internal sealed class Store(JsonObject data)
{
    public JsonObject Data { get; } = data;
    public List<JsonObject> Accounts { get; } = List(data["accounts"]);
    public List<JsonObject> Employees { get; } = List(data["employees"]);
    public List<JsonObject> Products { get; } = List(data["products"]);
    public List<JsonObject> Orders { get; } = List(data["orders"]);
    public Dictionary<string, JsonObject> Tokens { get; } = new();

    private static List<JsonObject> List(JsonNode? node) => node!.AsArray().Select(x => x!.AsObject()).ToList();
    private static int Int(JsonNode? node) => node is null ? 0 : (int)node;

    /// <summary>
    /// The main account that a caller belongs to: itself, or an employee's parent.
    /// </summary>
    public JsonObject Main(JsonObject who) => who["parent"] is { } parent ? Accounts.First(a => Int(a["id"]) == (int)parent) : who;
    public JsonObject? Manager(JsonObject who) => Main(who) == who && (bool?)who["can_manage_employees"] == true ? who : null;
    public IEnumerable<JsonObject> EmployeesOf(JsonObject main) => Employees.Where(e => Int(e["parent"]) == Int(main["id"]));
    public JsonObject? Employee(JsonObject main, int id) => EmployeesOf(main).FirstOrDefault(e => Int(e["id"]) == id);
    public JsonObject? Product(int id) => Products.FirstOrDefault(p => Int(p["id"]) == id);

    public JsonObject UserInfo(JsonObject who)
    {
        var main = Main(who);
        var employee = main != who;
        return new JsonObject
        {
            ["id"] = Int(who["id"]), ["name"] = (string?)who["name"], ["email"] = (string?)who["email"],
            ["billing"] = main["billing"]!.DeepClone(), ["shipping"] = main["shipping"]!.DeepClone(),
            ["address_locked"] = employee || (bool?)main["address_locked"] == true,
            ["can_manage_employees"] = Manager(who) is not null, ["is_employee"] = employee, ["parent_user_id"] = employee ? Int(main["id"]) : 0
        };
    }

    /// <summary>
    /// The category with all its subcategories; null for 0, which means every category.
    /// </summary>
    public HashSet<int>? WithSubcategories(int id)
    {
        if (id == 0) return null;
        var categories = List(Data["categories"]);
        var result = new HashSet<int> { id };
        for (var added = true; added;)
        {
            added = false;
            foreach (var c in categories)
                if (result.Contains(Int(c["parent"])) && result.Add(Int(c["id"]))) added = true;
        }
        return result;
    }

    public JsonObject ProductJson(JsonObject p, string site)
    {
        var net = (decimal)p["net"]!;
        var sku = (string)p["sku"]!;
        var configurator = p["configurator"]?.DeepClone();
        AddPrices(configurator, site);
        return new JsonObject
        {
            ["id"] = Int(p["id"]), ["sku"] = sku, ["name"] = (string?)p["name"],
            ["price"] = net.ToString("0.00", CultureInfo.InvariantCulture), ["regular_price"] = net.ToString("0.00", CultureInfo.InvariantCulture), ["currency"] = "DKK",
            ["image"] = $"{site}stub/images/{sku}.png", ["purchasable"] = (bool?)p["purchasable"] ?? true, ["type"] = configurator is null ? "simple" : "configurable",
            ["short_description"] = (string?)p["short_description"] ?? "", ["description"] = (string?)p["description"] ?? "",
            ["pricing"] = Pricing(net), ["configurator"] = configurator,
            ["documents"] = Files(p["documents"], site), ["downloads"] = Files(p["downloads"], site), ["manuals"] = Files(p["manuals"], site),
            ["videos"] = new JsonArray((p["videos"]?.AsArray() ?? []).Select(v => (JsonNode)new JsonObject { ["title"] = (string?)v!["title"], ["url"] = $"{site}stub/files/{v["file_name"]}", ["provider"] = (string?)v["provider"] }).ToArray()),
            ["gallery"] = new JsonArray(Enumerable.Range(1, Int(p["gallery"])).Select(i => (JsonNode)$"{site}stub/images/{sku}-{i}.png").ToArray()),
            ["manual_button_label"] = "Hent manual"
        };
    }

    private static JsonObject Pricing(decimal net) => new()
    {
        ["gross"] = net * 1.25m, ["net"] = net, ["has_discount"] = false,
        ["gross_formatted"] = ShopSiteApp.Money(net * 1.25m), ["net_formatted"] = ShopSiteApp.Money(net)
    };

    /// <summary>
    /// Every variant in the configurator, found by its net_price, gets its gross price, texts and image.
    /// </summary>
    private static void AddPrices(JsonNode? node, string site)
    {
        if (node is JsonArray array) foreach (var item in array) AddPrices(item, site);
        if (node is not JsonObject obj) return;
        foreach (var child in obj.Select(x => x.Value).ToList()) AddPrices(child, site);
        if (obj["net_price"] is not { } value) return;
        var net = (decimal)value;
        obj["gross_price"] = net * 1.25m;
        obj["gross_formatted"] = ShopSiteApp.Money(net * 1.25m);
        obj["net_formatted"] = ShopSiteApp.Money(net);
        obj["has_discount"] = false;
        obj["image"] = $"{site}stub/images/{obj["sku"]}.png";
    }

    private static JsonArray Files(JsonNode? node, string site) => new((node?.AsArray() ?? []).Select(d =>
    {
        var name = (string)d!["file_name"]!;
        return (JsonNode)new JsonObject
        {
            ["title"] = (string?)d["title"], ["url"] = $"{site}stub/files/{name}", ["type"] = Path.GetExtension(name).TrimStart('.'),
            ["file_name"] = name, ["file_size"] = $"{ShopSiteApp.FileBytes(name).Length} B"
        };
    }).ToArray());

    /// <summary>
    /// A main account sees its own and its employees' orders; an employee sees its own.
    /// </summary>
    public IEnumerable<JsonObject> OrdersOf(JsonObject who)
        => Main(who) == who ? Orders.Where(o => Int(o["account"]) == Int(who["id"])) : Orders.Where(o => Int(o["employee"]) == Int(who["id"]));

    private static decimal Subtotal(JsonObject order) => order["lines"]!.AsArray().Sum(l => (decimal)l!["price"]! * (int)l["quantity"]!);

    private (string Name, string Email, bool Employee) OrderedBy(JsonObject order)
        => Employees.FirstOrDefault(e => Int(e["id"]) == Int(order["employee"])) is { } e ? ((string)e["name"]!, (string)e["email"]!, true) : ("", "", false);

    public JsonObject Summary(JsonObject order)
    {
        var by = OrderedBy(order);
        return new JsonObject
        {
            ["id"] = Int(order["id"]), ["number"] = Int(order["id"]).ToString(), ["date"] = (string?)order["date"], ["status"] = (string?)order["status"],
            // WooCommerce wraps its amounts in HTML; the program strips it.
            ["total"] = $"<span class=\"amount\">{ShopSiteApp.Money(Subtotal(order) * 1.25m).Replace(" ", "&nbsp;")}</span>",
            ["requisition"] = (string?)order["requisition"], ["ordered_by_name"] = by.Name, ["ordered_by_email"] = by.Email, ["ordered_by_employee"] = by.Employee
        };
    }

    public JsonObject Detail(JsonObject order, string site)
    {
        var by = OrderedBy(order);
        var subtotal = Subtotal(order);
        var items = order["lines"]!.AsArray().Select(l =>
        {
            var product = Product(Int(l!["product"]));
            return (JsonNode)new JsonObject
            {
                ["name"] = (string?)l["name"], ["quantity"] = Int(l["quantity"]), ["can_reorder"] = product is not null && ((bool?)product["purchasable"] ?? true),
                ["product"] = product is null ? null : ProductJson(product, site), ["total"] = ShopSiteApp.Money((decimal)l["price"]! * Int(l["quantity"]))
            };
        });
        return new JsonObject
        {
            ["id"] = Int(order["id"]), ["number"] = Int(order["id"]).ToString(), ["date"] = (string?)order["date"], ["time"] = (string?)order["time"],
            ["status"] = (string?)order["status"], ["requisition"] = (string?)order["requisition"], ["ordered_by_name"] = by.Name, ["ordered_by_employee"] = by.Employee,
            ["shipping"] = Accounts.First(a => Int(a["id"]) == Int(order["account"]))["shipping"]!.DeepClone(), ["items"] = new JsonArray(items.ToArray()),
            ["subtotal"] = ShopSiteApp.Money(subtotal), ["tax"] = ShopSiteApp.Money(subtotal * 0.25m), ["total"] = ShopSiteApp.Money(subtotal * 1.25m)
        };
    }

    /// <summary>
    /// Stores the order for the caller's account, each line at its configuration's price where it
    /// has one, else at the product's net price.
    /// </summary>
    public IResult Checkout(HttpContext ctx, JsonObject who, JsonObject body)
    {
        var requisition = ((string?)body["requisition"] ?? "").Trim();
        if (requisition == "") return ShopSiteApp.Error(400, "missing_requisition", "Rekvisitionsnummer skal udfyldes.");
        var items = body["items"] as JsonArray;
        if (items is null || items.Count == 0) return ShopSiteApp.Error(400, "empty_cart", "Kurven er tom.");
        var lines = new JsonArray();
        foreach (var item in items)
        {
            if (Product(Int(item!["id"])) is not { } product) return ShopSiteApp.Error(400, "unknown_product", $"Produkt {Int(item["id"])} findes ikke.");
            var price = item["configuration"]?["price"] is { } configured ? (decimal)configured : (decimal)product["net"]!;
            lines.Add(new JsonObject { ["product"] = Int(product["id"]), ["name"] = (string?)product["name"], ["quantity"] = Int(item["quantity"]), ["price"] = price });
        }
        var id = Orders.Max(o => Int(o["id"])) + 1;
        var now = DateTime.Now;
        var order = new JsonObject
        {
            ["id"] = id, ["account"] = Int(Main(who)["id"]), ["employee"] = Main(who) == who ? 0 : Int(who["id"]),
            ["date"] = now.ToString("dd-MM-yyyy"), ["time"] = now.ToString("HH:mm"), ["status"] = "Afventer", ["requisition"] = requisition, ["lines"] = lines
        };
        Orders.Add(order);
        return Results.Json(new JsonObject { ["success"] = true, ["order_id"] = id, ["order_number"] = id.ToString(), ["total"] = ShopSiteApp.Money(Subtotal(order) * 1.25m) });
    }

    public JsonObject EmployeeInfo(JsonObject e) => new()
    {
        ["id"] = Int(e["id"]), ["name"] = (string?)e["name"], ["email"] = (string?)e["email"], ["active"] = (bool)e["active"]!,
        ["created_at"] = (string?)e["created_at"], ["order_count"] = Orders.Count(o => Int(o["employee"]) == Int(e["id"]))
    };

    public IResult CreateEmployee(JsonObject main, JsonObject body)
    {
        var name = ((string?)body["name"] ?? "").Trim();
        var email = ((string?)body["email"] ?? "").Trim();
        var password = (string?)body["password"] ?? "";
        if (name == "" || email == "") return ShopSiteApp.Error(400, "missing_fields", "Udfyld medarbejdernavn og e-mail.");
        if (password.Length < 6) return ShopSiteApp.Error(400, "invalid_password", "Adgangskoden skal være mindst 6 tegn.");
        if (Accounts.Concat(Employees).Any(u => string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase)))
            return ShopSiteApp.Error(400, "email_exists", "E-mailadressen er allerede i brug.");
        var employee = new JsonObject
        {
            ["id"] = Accounts.Concat(Employees).Max(u => Int(u["id"])) + 1, ["parent"] = Int(main["id"]), ["name"] = name, ["email"] = email,
            ["password"] = password, ["active"] = true, ["created_at"] = DateTime.Now.ToString("dd-MM-yyyy")
        };
        Employees.Add(employee);
        return Results.Json(EmployeeInfo(employee));
    }
}
