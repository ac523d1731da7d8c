/*
 * Wraps the shop site's JSON API behind a single HttpClient, covering login, categories, products,
 * employees, orders, update checks, file downloads and checkout. SetToken, which LoginAsync calls,
 * puts a bearer token on the shared client's default headers, so every later request sent through
 * this instance carries it. Most calls pass their response through Ensure, which logs it and turns
 * a non-success status into an InvalidOperationException. Category and product replies are
 * accepted in several JSON shapes, and product JSON is rewritten in place before it is
 * deserialized. Checkout falls back to other routes while the server reports the route as missing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.Versioning;
using Dalmenix.Shop.Models;

namespace Dalmenix.Shop.Services;

public sealed class ApiClient
{
    /// <summary>
    /// The site's root address: SHOP_SITE_URL where it is set, else the shop's own site.
    /// </summary>
    internal static readonly Uri SiteUrl = new(Environment.GetEnvironmentVariable("SHOP_SITE_URL") is { Length: > 0 } site ? site : "https://dalmenix.dk/");
    /// <summary>
    /// The base address ends in a slash, so a relative path such as "products/5" resolves to
    /// wp-json/dalmenix-shop/v1/products/5 under SiteUrl. Absolute URLs, such as the employee and
    /// download addresses, ignore the base but still use this client's headers.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(SiteUrl, "wp-json/dalmenix-shop/v1/"),
        Timeout = TimeSpan.FromSeconds(30)
    };

    private const string CheckoutEndpoint = "checkout";
    /// <summary>
    /// Tried in this order, and only while the previous route answered as missing.
    /// </summary>
    private static readonly string[] CheckoutFallbackEndpoints = ["orders/create", "order"];
    /// <summary>
    /// Kept as an absolute string so employee calls reach another API namespace while still sharing
    /// the client and its bearer header.
    /// </summary>
    private static readonly string EmployeeApiBase = new Uri(SiteUrl, "wp-json/dalmenix-employees/v1/").ToString();
    /// <summary>
    /// Case-insensitive matching lets lowercase or differently cased JSON names bind to the model
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public string? Token { get; private set; }
    /// <summary>
    /// Calling this again replaces both the stored token and the header.
    /// </summary>
    public void SetToken(string token) { Token = token; _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token); }
    public async Task<UserInfo> MeAsync() { var r = await _http.GetAsync("me"); await Ensure(r); return await r.Content.ReadFromJsonAsync<UserInfo>(JsonOptions) ?? throw new InvalidOperationException("Tomt svar."); }
    public async Task<LoginResponse> LoginAsync(string username, string password)
    {
        var r = await _http.PostAsJsonAsync("login", new { username, password, device = Environment.MachineName });
        // logBody is false so a successful reply, which holds the token, is not written to the
        // log; a failed reply is still logged. SetToken runs before returning, so the caller's
        // next request is already authorized.
        await Ensure(r, logBody: false); var result = await r.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions) ?? throw new InvalidOperationException("Tomt svar."); SetToken(result.token); return result;
    }
    /// <summary>
    /// Accepts a bare array, an object wrapping the list under a known key, or an object whose
    /// property values are the categories themselves.
    /// </summary>
    public async Task<List<Category>> CategoriesAsync()
    {
        var r = await _http.GetAsync("categories");
        await Ensure(r);
        var json = await r.Content.ReadAsStringAsync();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<Category>>(root.GetRawText(), JsonOptions) ?? [];
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are checked in this order. A key whose value is neither an array nor an
                // object is passed over, and the search moves to the next key.
                foreach (var key in new[] { "categories", "data", "items", "results" })
                {
                    if (root.TryGetProperty(key, out var nested))
                    {
                        if (nested.ValueKind == JsonValueKind.Array)
                            return JsonSerializer.Deserialize<List<Category>>(nested.GetRawText(), JsonOptions) ?? [];
                        if (nested.ValueKind == JsonValueKind.Object)
                            return DeserializeCategoryObject(nested);
                    }
                }
                // No wrapper key matched, so the root itself is read as a map of category objects.
                return DeserializeCategoryObject(root);
            }
        }
        catch (JsonException ex)
        {
            LogService.Error("Kategorisvaret kunne ikke fortolkes som JSON.", ex);
            throw new InvalidOperationException("Kategorier kunne ikke læses. Se logfilen: " + LogService.LogFile, ex);
        }
        // Reached when the root is neither an array nor an object, for example a JSON string,
        // number or null.
        throw new InvalidOperationException("Kategorier kunne ikke læses, fordi hjemmesiden returnerede et uventet JSON-format. Se logfilen: " + LogService.LogFile);
    }

    /// <summary>
    /// Non-object values are skipped and a malformed category is logged and dropped, so one bad
    /// entry does not fail the list. For {"3":{"name":"b"},"7":{"name":"A"},"x":5}, the result is A
    /// then b, and "x" is ignored.
    /// </summary>
    private static List<Category> DeserializeCategoryObject(JsonElement element)
    {
        var result = new List<Category>();
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object)
                continue;
            try
            {
                var category = JsonSerializer.Deserialize<Category>(property.Value, JsonOptions);
                if (category is not null)
                    result.Add(category);
            }
            catch (JsonException ex)
            {
                LogService.Warning("Kategorien '" + property.Name + "' blev sprunget over: " + ex.Message);
            }
        }
        return result.OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    public async Task<ProductPage> ProductsAsync(string search = "", int category = 0, int page = 1)
    {
        // The search text is escaped and the page is clamped, so page 0 or -3 is sent as 1.
        var r = await _http.GetAsync($"products?search={Uri.EscapeDataString(search)}&category={category}&page={Math.Max(1, page)}");
        await Ensure(r);
        return ParseProductPage(await r.Content.ReadAsStringAsync());
    }

    private static ProductPage ParseProductPage(string json)
    {
        try
        {
            // Missing paging fields default to page 1, one page and zero items. A non-object root
            // or a non-integer paging value throws, and the outer catch handles it.
            var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Produktlisten er ikke et JSON-objekt.");
            var pageNo = root["page"]?.GetValue<int>() ?? 1;
            var pages = root["total_pages"]?.GetValue<int>() ?? 1;
            var total = root["total_items"]?.GetValue<int>() ?? 0;
            var products = new List<Product>();
            // items may be an array or an object keyed by id. Any other value yields no products.
            var items = root["items"] switch
            {
                JsonArray array => array.AsEnumerable(),
                JsonObject obj => obj.Select(x => x.Value),
                _ => []
            };

            foreach (var node in items)
            {
                if (node is not JsonObject item)
                    continue;

                // Normalization edits item in place, so a retry works on the already rewritten
                // JSON. If the first attempt fails, the configurator is set to null and the
                // product is tried once more before being skipped.
                try
                {
                    NormalizeProductJson(item);
                    var product = item.Deserialize<Product>(JsonOptions);
                    if (product is not null)
                        products.Add(product);
                }
                catch (Exception ex)
                {
                    var id = item["id"]?.ToJsonString() ?? "ukendt";
                    LogService.Warning($"Produkt {id} havde ugyldige konfigurator-data og blev indlæst uden konfigurator: {ex.Message}");
                    item["configurator"] = null;
                    try
                    {
                        var product = item.Deserialize<Product>(JsonOptions);
                        if (product is not null)
                            products.Add(product);
                    }
                    catch (Exception inner)
                    {
                        LogService.Warning($"Produkt {id} blev sprunget over: {inner.Message}");
                    }
                }
            }

            // The page count is at least 1, and the total is at least the number parsed. If
            // total_items is missing and 12 products were read, the total is 12.
            return new ProductPage(products, pageNo, Math.Max(1, pages), Math.Max(total, products.Count));
        }
        catch (Exception ex)
        {
            // Any failure outside the per-item handling is logged and rethrown with the log file
            // path.
            LogService.Error("Produktlisten kunne ikke læses.", ex);
            throw new InvalidOperationException("Produkterne kunne ikke læses. Se logfilen: " + LogService.LogFile, ex);
        }
    }

    /// <summary>
    /// Rewrites a product so list fields are always arrays and the description fields are never
    /// null. In the configurator, the legacy single_options becomes single_camera_options, and each
    /// option's variants array becomes an object keyed by variant key. A non-string key makes
    /// GetValue throw, and that exception reaches the caller.
    /// </summary>
    private static void NormalizeProductJson(JsonObject item)
    {
        item["documents"] = NormalizeArray(item["documents"]);
        item["videos"] = NormalizeArray(item["videos"]);
        item["downloads"] = NormalizeArray(item["downloads"]);
        item["gallery"] = NormalizeArray(item["gallery"]);
        item["description"] ??= "";
        item["short_description"] ??= "";

        if (item["configurator"] is not JsonObject config)
            return;

        if (config["single_camera_options"] is null && config["single_options"] is not null)
            config["single_camera_options"] = config["single_options"]?.DeepClone();
        // Removed whether or not it was copied, so only single_camera_options remains.
        config.Remove("single_options");
        config["variants"] = NormalizeArray(config["variants"]);
        config["camera_types"] = NormalizeArray(config["camera_types"]);
        config["cables"] = NormalizeStringArray(config["cables"]);
        config["single_camera_options"] = NormalizeArray(config["single_camera_options"]);

        if (config["single_camera_options"] is JsonArray singleOptions)
        {
            foreach (var optionNode in singleOptions)
            {
                if (optionNode is not JsonObject option || option["variants"] is not JsonArray variants)
                    continue;

                // For [{"key":"A"},{"option":"B"}], this yields {"A":{...},"B":{...}}. A later
                // duplicate key overwrites the earlier one, and blank keys are dropped.
                var keyed = new JsonObject();
                foreach (var variantNode in variants)
                {
                    if (variantNode is not JsonObject variant)
                        continue;

                    var key = variant["key"]?.GetValue<string>()
                              ?? variant["option"]?.GetValue<string>()
                              ?? "";
                    if (!string.IsNullOrWhiteSpace(key))
                        keyed[key] = variant.DeepClone();
                }
                option["variants"] = keyed;
            }
        }
    }

    /// <summary>
    /// An array is returned as it is. An object's non-null values are cloned, in property order,
    /// into a new array, because they still belong to the object. Null, a missing value or a scalar
    /// gives an empty array.
    /// </summary>
    private static JsonArray NormalizeArray(JsonNode? node)
    {
        if (node is JsonArray array)
            return array;

        var result = new JsonArray();
        if (node is JsonObject obj)
        {
            foreach (var entry in obj)
            {
                if (entry.Value is not null)
                    result.Add(entry.Value.DeepClone());
            }
        }
        return result;
    }

    /// <summary>
    /// Like NormalizeArray, except that a single non-blank string becomes a one-element array, so
    /// "HDMI" becomes ["HDMI"]. Blank strings and non-string scalars give an empty array.
    /// </summary>
    private static JsonArray NormalizeStringArray(JsonNode? node)
    {
        if (node is JsonArray array)
            return array;

        var result = new JsonArray();
        if (node is JsonObject obj)
        {
            foreach (var entry in obj)
            {
                if (entry.Value is not null)
                    result.Add(entry.Value.DeepClone());
            }
        }
        else if (node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
            result.Add(text);
        return result;
    }
    public async Task<Product> ProductAsync(int id)
    {
        var r = await _http.GetAsync($"products/{id}");

        // Any 404 is checked before Ensure and raises the typed exception, so callers can tell it
        // apart from other failures. The body is logged first.
        if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            var body = await r.Content.ReadAsStringAsync();
            LogService.Warning($"Produktdetaljer for produkt {id} er ikke tilgængelige på API'et. Programmet bruger produktdata fra produktlisten. Svar: {body}");
            throw new ProductDetailsUnavailableException(id);
        }

        await Ensure(r);
        var node = JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject
                   ?? throw new InvalidOperationException("Produktet kunne ikke læses.");
        // Unlike the list parser, a failure during normalization here is not caught and reaches
        // the caller.
        NormalizeProductJson(node);
        try
        {
            return node.Deserialize<Product>(JsonOptions)
                   ?? throw new InvalidOperationException("Produktet kunne ikke hentes.");
        }
        catch (Exception ex)
        {
            // The retry without a configurator is not guarded, so a second failure propagates.
            LogService.Warning($"Produkt {id} havde ugyldige konfigurator-data. Produktet åbnes uden konfigurator: {ex.Message}");
            node["configurator"] = null;
            return node.Deserialize<Product>(JsonOptions)
                   ?? throw new InvalidOperationException("Produktet kunne ikke hentes.");
        }
    }
    /// <summary>
    /// Uses an absolute URL under the employee namespace, and a null body gives an empty list.
    /// </summary>
    public async Task<List<EmployeeInfo>> EmployeesAsync() { var r = await _http.GetAsync($"{EmployeeApiBase}employees"); await Ensure(r); return await r.Content.ReadFromJsonAsync<List<EmployeeInfo>>(JsonOptions) ?? []; }
    public async Task<EmployeeInfo> CreateEmployeeAsync(string name, string email, string password) { var r = await _http.PostAsJsonAsync($"{EmployeeApiBase}employees", new { name, email, password }); await Ensure(r); return await r.Content.ReadFromJsonAsync<EmployeeInfo>(JsonOptions) ?? throw new InvalidOperationException("Medarbejderen kunne ikke oprettes."); }
    /// <summary>
    /// Posts an empty JSON object, and the reply carries the employee's updated state.
    /// </summary>
    public async Task<EmployeeInfo> ToggleEmployeeAsync(int id) { var r = await _http.PostAsJsonAsync($"{EmployeeApiBase}employees/{id}/toggle", new { }); await Ensure(r); return await r.Content.ReadFromJsonAsync<EmployeeInfo>(JsonOptions) ?? throw new InvalidOperationException("Medarbejderen kunne ikke opdateres."); }
    public async Task ChangeEmployeePasswordAsync(int id, string password) { var r = await _http.PostAsJsonAsync($"{EmployeeApiBase}employees/{id}/password", new { password }); await Ensure(r); }
    public async Task<List<OrderSummary>> OrdersAsync() { var r = await _http.GetAsync("orders"); await Ensure(r); return await r.Content.ReadFromJsonAsync<List<OrderSummary>>(JsonOptions) ?? []; }
    public async Task<OrderDetail>OrderAsync(int id) { var r = await _http.GetAsync($"orders/{id}"); await Ensure(r); return await r.Content.ReadFromJsonAsync<OrderDetail>(JsonOptions) ?? throw new InvalidOperationException("Ordren kunne ikke hentes."); }
    /// <summary>
    /// The version is escaped because it is sent as a query value.
    /// </summary>
    public async Task<UpdateInfo> UpdateInfoAsync(string currentVersion) { var r = await _http.GetAsync($"update?current_version={Uri.EscapeDataString(currentVersion)}"); await Ensure(r); return await r.Content.ReadFromJsonAsync<UpdateInfo>(JsonOptions) ?? throw new InvalidOperationException("Tomt svar."); }
    /// <summary>
    /// File.Create overwrites any existing destination. Progress is reported only when a positive
    /// Content-Length is known, computed in long arithmetic: 40960 of 163840 bytes reports 25.
    /// </summary>
    public async Task DownloadFileAsync(string url, string destination, IProgress<int>? progress = null) { using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead); await Ensure(r); var total = r.Content.Headers.ContentLength; await using var input = await r.Content.ReadAsStreamAsync(); await using var output = File.Create(destination); var buffer = new byte[81920]; long readTotal = 0; int read; while ((read = await input.ReadAsync(buffer)) > 0) { await output.WriteAsync(buffer.AsMemory(0, read)); readTotal += read; if (total > 0) progress?.Report((int)(readTotal * 100 / total.Value)); } }
    public async Task<CheckoutResponse> CheckoutAsync(IEnumerable<CartLine> lines, string requisition)
    {
        // Serialized with PostAsJsonAsync's web defaults, so properties such as Quantity and
        // Comment are sent in camelCase. A line with no configuration sends null.
        var payload = new { requisition, items = lines.Select(x => new { x.Product.id, x.Quantity, x.Comment, configuration = x.Configuration is null ? null : new {
            product_type = x.Configuration.product_type,
            count = x.Configuration.count,
            sku = x.Configuration.sku,
            price = x.Configuration.price,
            cameras = x.Configuration.cameras,
            single_angle = x.Configuration.single_angle,
            cable_option = x.Configuration.cable_option,
            cable_length = x.Configuration.cable_length,
            fixed_camera = x.Configuration.fixed_camera
        } }) };

        var r = await _http.PostAsJsonAsync(CheckoutEndpoint, payload);
        // The primary route is tried first. For example, if checkout and orders/create both report
        // a missing route and order answers 200, the order reply is used.
        var missingRoute = await IsMissingRouteAsync(r);
        if (missingRoute)
        {
            foreach (var endpoint in CheckoutFallbackEndpoints)
            {
                // Each replaced response is disposed before the next request.
                r.Dispose();
                LogService.Warning($"Checkout-ruten '{CheckoutEndpoint}' findes ikke. Prøver kompatibilitetsruten '{endpoint}'.");
                r = await _http.PostAsJsonAsync(endpoint, payload);
                missingRoute = await IsMissingRouteAsync(r);
                if (!missingRoute) break;
            }
        }

        // Every route reported missing, so the last URL tried and its body are logged before
        // throwing.
        if (missingRoute)
        {
            var requested = r.RequestMessage?.RequestUri?.ToString() ?? CheckoutEndpoint;
            var body = await r.Content.ReadAsStringAsync();
            LogService.Error("Ingen ordre-rute blev fundet. Sidste URL: " + requested + ". Svar: " + body);
            throw new InvalidOperationException("Ordreservice findes ikke på hjemmesiden. Installér Dalmenix.dk API Bridge 3.1.0 eller nyere og ryd WordPress-cache.");
        }

        // Non-404 errors, and 404s that are not route-missing replies, are handled here like any
        // other API failure.
        await Ensure(r);
        return await r.Content.ReadFromJsonAsync<CheckoutResponse>(JsonOptions) ?? throw new InvalidOperationException("Tomt svar fra ordreservice.");
    }

    /// <summary>
    /// Only a 404 whose body contains one of the two route-missing markers counts, so a 404 for a
    /// real missing resource is still reported as an error.
    /// </summary>
    private static async Task<bool> IsMissingRouteAsync(HttpResponseMessage response)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
            return false;

        var body = await response.Content.ReadAsStringAsync();
        return body.Contains("rest_no_route", StringComparison.OrdinalIgnoreCase)
            || body.Contains("Ingen rute blev fundet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole body as text, logging success at Info and failure at Warning, both truncated
    /// to 12000 characters. logBody only hides the body on success. On failure it throws with the
    /// body as the message, or "API-fejl" and the status code when the body is blank.
    /// </summary>
    private static async Task Ensure(HttpResponseMessage r, bool logBody = true) { var body = await r.Content.ReadAsStringAsync(); var contentType = r.Content.Headers.ContentType?.MediaType ?? "ukendt"; if (r.IsSuccessStatusCode) { LogService.Info($"API {(int)r.StatusCode} {r.ReasonPhrase} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri} Content-Type={contentType}{Environment.NewLine}{(logBody ? Truncate(body, 12000) : "[skjult]")}"); return; } LogService.Warning($"API {(int)r.StatusCode} {r.RequestMessage?.Method} {r.RequestMessage?.RequestUri} Content-Type={contentType}: {Truncate(body, 12000)}"); throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"API-fejl {(int)r.StatusCode}." : body); }

    /// <summary>
    /// A 15000-character value keeps its first 12000 characters, followed by the marker.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength] + " ...[forkortet]";
}

/// <summary>
/// Raised by ProductAsync on a 404, giving callers a distinct type to catch.
/// </summary>
public sealed class ProductDetailsUnavailableException : Exception
{
    public ProductDetailsUnavailableException(int productId)
        : base($"Produktdetaljer for produkt {productId} er ikke tilgængelige på API'et.")
    {
    }
}
