/*
 * Looks up one product from a typed item number or name, shows it on a card, and adds it to the
 * shared Session.Cart, or opens ProductWindow when the product must be configured first. A search
 * fills _selectedProduct and enables AddButton, Add_Click consumes that product, and
 * ResetForNextProduct clears it again, so adding is only possible after a successful search.
 * _quantity is set by the plus and minus buttons and is applied at the moment of adding. _recent
 * holds up to eight of the latest additions, newest first, and is listed next to a total item
 * count for the cart.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net.Http; using System.Windows; using System.Windows.Input;
using Dalmenix.Shop.Models; using Dalmenix.Shop.Services;
namespace Dalmenix.Shop.Views;
public partial class QuickOrderWindow : Window
{
    Product? _selectedProduct;
    int _quantity = 1;
    readonly List<CartLine> _recent = new();
    public QuickOrderWindow() { InitializeComponent(); Loaded += (_, _) => SearchInput.Focus(); RefreshRecent(); }
    async System.Threading.Tasks.Task FindProductAsync()
    {
        string query = SearchInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(query))
        { Status.Text = "Indtast et varenummer eller produktnavn."; ProductCard.Visibility = Visibility.Collapsed; SearchInput.Focus(); return; }
        // AddButton stays disabled during the lookup, so a click cannot act on the product left
        // over from the previous search.
        Status.Text = "Finder varen..."; ProductCard.Visibility = Visibility.Collapsed; AddButton.IsEnabled = false;
        try
        {
            var page = await Session.Api.ProductsAsync(query, 0, 1);
            // An exact item-number match wins, compared without regard to case; otherwise the
            // first returned item is taken, so a name search still selects something.
            _selectedProduct = page.items.FirstOrDefault(x => string.Equals(x.sku, query, StringComparison.OrdinalIgnoreCase)) ?? page.items.FirstOrDefault();
            if (_selectedProduct is null)
            { Status.Text = "Varen blev ikke fundet. Kontrollér varenummeret eller søg på produktnavnet."; SearchInput.SelectAll(); SearchInput.Focus(); return; }
            // Each found product starts again at quantity 1.
            _quantity = 1; QuantityText.Text = "1"; ProductName.Text = _selectedProduct.name; ProductSku.Text = "Varenr. " + _selectedProduct.sku; ProductPrice.Text = _selectedProduct.pricing.net_formatted;
            // A missing or relative image value leaves the picture empty instead of failing.
            ProductImage.Source = Uri.TryCreate(_selectedProduct.image, UriKind.Absolute, out var imageUri) ? new System.Windows.Media.Imaging.BitmapImage(imageUri) : null;
            if (_selectedProduct.configurator is not null) { Status.Text = "Dette produkt skal konfigureres. Klik på knappen for at åbne produktet."; AddButton.Content = "KONFIGURER PRODUKT"; }
            else { Status.Text = "Varen er klar til at blive lagt i kurven."; AddButton.Content = "LÆG I KURV"; }
            AddButton.IsEnabled = true; ProductCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Status.Text = "Varen kunne ikke hentes: " + ex.Message; SearchInput.Focus(); }
    }
    async void Search_Click(object sender, RoutedEventArgs e) => await FindProductAsync();
    async void SearchInput_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await FindProductAsync(); } }
    void Increase_Click(object sender, RoutedEventArgs e) { _quantity++; QuantityText.Text = _quantity.ToString(); }
    /// <summary>
    /// The quantity never drops below 1.
    /// </summary>
    void Decrease_Click(object sender, RoutedEventArgs e) { _quantity = Math.Max(1, _quantity - 1); QuantityText.Text = _quantity.ToString(); }
    void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct is null) return;
        if (_selectedProduct.configurator is not null)
        {
            var before = Session.Cart.Count;
            var configure = new ProductWindow(_selectedProduct) { Owner = this }; configure.ShowDialog();
            // A growing cart count is the only sign the dialog added something, and the new line
            // is taken to be the last one; for example, 3 lines before and 4 after records the
            // fourth.
            if (Session.Cart.Count > before) { _recent.Insert(0, Session.Cart.Last()); TrimRecent(); ResetForNextProduct("Det konfigurerede produkt er lagt i kurven."); }
            return;
        }
        // Only an unconfigured line for the same product id is merged; configured lines always
        // stay separate.
        var existing = Session.Cart.FirstOrDefault(x => x.Product.id == _selectedProduct.id && x.Configuration is null);
        CartLine line;
        if (existing is null) { line = new CartLine(_selectedProduct, _quantity, null, ""); Session.Cart.Add(line); }
        else { int index = Session.Cart.IndexOf(existing); line = existing with { Quantity = existing.Quantity + _quantity }; Session.Cart[index] = line; }
        // The recent list records only the amount just added (3 in the example above), not the
        // merged total.
        _recent.Insert(0, new CartLine(_selectedProduct, _quantity, null, ""));
        TrimRecent(); ResetForNextProduct(_selectedProduct.name + " blev lagt i kurven.");
    }
    void ResetForNextProduct(string message)
    {
        _selectedProduct = null; _quantity = 1; QuantityText.Text = "1"; ProductCard.Visibility = Visibility.Collapsed; AddButton.IsEnabled = false;
        SearchInput.Clear(); Status.Text = message + " Søg efter næste vare.";
        RefreshRecent(); SearchInput.Focus();
    }
    /// <summary>
    /// Oldest entries sit at the end and are dropped first.
    /// </summary>
    void TrimRecent() { while (_recent.Count > 8) _recent.RemoveAt(_recent.Count - 1); }
    /// <summary>
    /// Setting ItemsSource to null first makes the list re-read the same unchanged List instance;
    /// the summary sums quantities, not lines.
    /// </summary>
    void RefreshRecent() { RecentItems.ItemsSource = null; RecentItems.ItemsSource = _recent; CartSummary.Text = $"{Session.Cart.Sum(x => x.Quantity)} varer i kurven"; }
}
