using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views;

public partial class ProductWindow : Window
{
    private const string WithCable = "Med kabel", WithoutCable = "Uden kabel";
    private Product _product;
    private readonly CartLine? _editLine;
    private readonly int _editIndex = -1;
    private int _quantity = 1;
    private ProductConfiguration? _configuration;
    private readonly List<(ComboBox Type, ComboBox Angle, ComboBox Cable)> _cameraRows = new();
    private bool _filling;
    private string _mainImage = "";

    /// <summary>
    /// Shows the product as the list gave it at once, then the full details when the API has them.
    /// </summary>
    public ProductWindow(Product product)
    {
        InitializeComponent();
        _product = product;
        ShowProduct(product);
        Loaded += async (_, _) => await LoadDetailsAsync();
    }

    /// <summary>
    /// Edits the cart line at index; the confirm button writes the edited line back there.
    /// </summary>
    public ProductWindow(CartLine line, int index) : this(line.Product)
    {
        _editLine = line;
        _editIndex = index;
        _quantity = Math.Max(1, line.Quantity);
        QuantityText.Text = _quantity.ToString();
        CommentBox.Text = line.Comment;
        AddButton.Content = "GEM ÆNDRINGER";
        if (line.Configuration is not null) BuildConfigurator(line.Configuration);
    }

    private async Task LoadDetailsAsync()
    {
        try
        {
            var details = await Session.Api.ProductAsync(_product.id);
            _product = details;
            ShowProduct(details);
        }
        catch (ProductDetailsUnavailableException)
        {
            // ApiClient has logged it; the list's data stays.
        }
        catch (Exception ex)
        {
            LogService.Error($"Produkt {_product.id} kunne ikke hentes.", ex);
        }
    }

    private void ShowProduct(Product p)
    {
        Title = p.name;
        ProductName.Text = p.name;
        ShortDescription.Text = ShopWindow.PlainText(p.short_description);
        Description.Text = ShopWindow.PlainText(p.description);
        ShowImage(p.image);
        _ = ShowImagesAsync(p);
        ShowFiles(p);
        // The current choices, or the edited line's, are kept when the details replace the list's
        // data.
        BuildConfigurator(_configuration ?? _editLine?.Configuration);
    }

    private async Task ShowImagesAsync(Product p)
    {
        var urls = new[] { p.image }.Concat(p.gallery ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        await Session.Images.PreloadAsync(urls);
        if (!ReferenceEquals(_product, p)) return;
        Gallery.Children.Clear();
        foreach (var url in urls)
        {
            var source = await Session.Images.GetAsync(url);
            // A newer call for the detailed product owns the gallery now.
            if (!ReferenceEquals(_product, p)) return;
            if (source is null) continue;
            var thumb = new Image { Source = source, Width = 72, Height = 72, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand };
            thumb.MouseLeftButtonUp += (_, _) => ShowImage(url);
            Gallery.Children.Add(thumb);
        }
    }

    /// <summary>
    /// The image asked for last wins, whichever download ends first.
    /// </summary>
    private async void ShowImage(string url)
    {
        _mainImage = url;
        if (await Session.Images.GetAsync(url) is { } source && _mainImage == url) MainImage.Source = source;
    }

    private void MainImage_Click(object sender, MouseButtonEventArgs e)
    {
        if (MainImage.Source is not null) new ImageZoomWindow(MainImage.Source) { Owner = this }.ShowDialog();
    }

    private void ShowFiles(Product p)
    {
        Files.Children.Clear();
        foreach (var d in (p.documents ?? []).Concat(p.downloads ?? []))
            AddFileButton(string.IsNullOrWhiteSpace(d.title) ? d.file_name : d.title, async () => await OpenDocumentAsync(d));
        foreach (var d in p.manuals ?? [])
            AddFileButton(p.manual_button_label ?? d.title, async () => await OpenDocumentAsync(d));
        foreach (var v in p.videos ?? [])
            AddFileButton("▶ " + v.title, () => new DocumentViewerWindow(v.title, v.url, isVideo: true) { Owner = this }.ShowDialog());
        FilesHeading.Visibility = Files.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddFileButton(string text, Action open)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) };
        button.Click += (_, _) => open();
        Files.Children.Add(button);
    }

    private async Task OpenDocumentAsync(ProductDocument document)
    {
        try
        {
            var path = await new DocumentCacheService().GetLocalFileAsync(document.url, document.file_name);
            new DocumentViewerWindow(document.title, path) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            LogService.Error("Dokumentet kunne ikke hentes: " + document.url, ex);
            MessageBox.Show("Dokumentet kunne ikke hentes.\n" + ex.Message, "Dokument", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows the choices that the product type offers, preset from preset where it names one.
    /// </summary>
    private void BuildConfigurator(ProductConfiguration? preset)
    {
        var c = _product.configurator;
        ConfiguratorPanel.Visibility = c is null ? Visibility.Collapsed : Visibility.Visible;
        if (c is null) { UpdateConfiguration(); return; }
        var single = c.product_type == "single_camera_cable";
        var extension = c.product_type == "extension_cable";
        CountPanel.Visibility = single || extension ? Visibility.Collapsed : Visibility.Visible;
        SinglePanel.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        ExtensionPanel.Visibility = extension ? Visibility.Visible : Visibility.Collapsed;
        _cameraRows.Clear();
        CameraRows.Children.Clear();
        if (single)
        {
            Fill(AngleBox, (c.single_camera_options ?? []).Select(x => x.angle), preset?.single_angle);
            Fill(CableOptionBox, [WithCable, WithoutCable], preset?.cable_option == "without" ? WithoutCable : WithCable);
            Fill(CableLengthBox, c.cables ?? [], string.IsNullOrWhiteSpace(preset?.cable_length) ? c.default_cable : preset.cable_length);
        }
        else if (extension)
            Fill(ExtensionBox, (c.extension_cable_options ?? []).Select(x => x.length), preset?.cable_length);
        else
        {
            Fill(CountBox, Enumerable.Range(c.min_count, Math.Max(0, c.max_count - c.min_count + 1)).Select(x => x.ToString()), (preset?.count ?? c.min_count).ToString());
            BuildCameraRows(preset?.cameras ?? []);
        }
        UpdateConfiguration();
    }

    /// <summary>
    /// One row for each of the chosen count of cameras, for camera kits only.
    /// </summary>
    private void BuildCameraRows(List<CameraSelection> presets)
    {
        var c = _product.configurator;
        _cameraRows.Clear();
        CameraRows.Children.Clear();
        if (c is null || c.product_type is "screens" or "wireless" || !int.TryParse(CountBox.SelectedItem as string, out var count)) return;
        for (var i = 0; i < count; i++)
        {
            var preset = i < presets.Count ? presets[i] : null;
            var row = (Type: new ComboBox { Width = 160, Margin = new Thickness(0, 0, 6, 0) }, Angle: new ComboBox { Width = 120, Margin = new Thickness(0, 0, 6, 0) }, Cable: new ComboBox { Width = 100 });
            Fill(row.Type, (c.camera_types ?? []).Select(x => x.name), preset?.type ?? c.default_type);
            Fill(row.Angle, AnglesOf(row.Type.SelectedItem as string), preset?.angle);
            Fill(row.Cable, c.cables ?? [], preset?.cable ?? c.default_cable);
            row.Type.SelectionChanged += (_, _) => { if (_filling) return; Fill(row.Angle, AnglesOf(row.Type.SelectedItem as string), row.Angle.SelectedItem as string); UpdateConfiguration(); };
            row.Angle.SelectionChanged += Config_Changed;
            row.Cable.SelectionChanged += Config_Changed;
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(new TextBlock { Text = $"Kamera {i + 1}", Width = 110, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(row.Type);
            panel.Children.Add(row.Angle);
            panel.Children.Add(row.Cable);
            CameraRows.Children.Add(panel);
            _cameraRows.Add(row);
        }
    }

    private List<string> AnglesOf(string? type) => _product.configurator?.camera_types?.FirstOrDefault(x => x.name == type)?.angles ?? [];

    /// <summary>
    /// A list that is empty offers no choice, and its part of the configuration stays null.
    /// </summary>
    private void Fill(ComboBox box, IEnumerable<string> items, string? preset)
    {
        var list = items.ToList();
        _filling = true;
        box.ItemsSource = list;
        box.SelectedItem = preset is not null && list.Contains(preset) ? preset : list.FirstOrDefault();
        box.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _filling = false;
    }

    private void Config_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        if (sender == CountBox) BuildCameraRows(_configuration?.cameras ?? []);
        UpdateConfiguration();
    }

    /// <summary>
    /// The chosen variant's SKU, price and image replace the product's. Where no variant fits the
    /// choice, there is no configuration and the add button stays disabled.
    /// </summary>
    private void UpdateConfiguration()
    {
        var c = _product.configurator;
        string? price = null, image = null;
        _configuration = null;
        if (c?.product_type == "single_camera_cable")
        {
            var option = (c.single_camera_options ?? []).FirstOrDefault(x => x.angle == AngleBox.SelectedItem as string);
            var cableOption = CableOptionBox.SelectedItem as string == WithoutCable ? "without" : "with";
            CableLengthBox.Visibility = cableOption == "with" && CableLengthBox.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (option?.variants?.GetValueOrDefault(cableOption) is { } v)
            {
                _configuration = new ProductConfiguration(c.product_type, 1, v.sku, v.net_price, [], option.angle, cableOption, cableOption == "with" ? CableLengthBox.SelectedItem as string ?? "" : "", c.fixed_camera);
                (price, image) = (v.net_formatted, v.image);
            }
        }
        else if (c?.product_type == "extension_cable")
        {
            if ((c.extension_cable_options ?? []).FirstOrDefault(x => x.length == ExtensionBox.SelectedItem as string) is { } option)
            {
                _configuration = new ProductConfiguration(c.product_type, 1, option.variant.sku, option.variant.net_price, [], cable_length: option.length);
                (price, image) = (option.variant.net_formatted, option.variant.image);
            }
        }
        else if (c is not null && int.TryParse(CountBox.SelectedItem as string, out var count) && (c.variants ?? []).FirstOrDefault(x => x.count == count) is { } v)
        {
            var cameras = _cameraRows.Select(r => new CameraSelection(r.Type.SelectedItem as string, r.Angle.SelectedItem as string, r.Cable.SelectedItem as string)).ToList();
            _configuration = new ProductConfiguration(c.product_type, count, v.sku, v.net_price, cameras, fixed_camera: c.product_type == "camera_fixed_cable" ? c.fixed_camera : "");
            (price, image) = (v.net_formatted, v.image);
        }
        ProductSku.Text = "Varenr. " + (_configuration?.sku ?? _product.sku);
        ProductPrice.Text = price ?? _product.pricing?.net_formatted ?? "";
        ConfigSummary.Text = _configuration is null ? "" : string.Join("\n", _configuration.DetailLines);
        ConfigNote.Text = c is not null && _configuration is null ? "Den valgte kombination findes ikke som vare. Vælg en anden." : "";
        AddButton.IsEnabled = c is null || _configuration is not null;
        if (!string.IsNullOrWhiteSpace(image)) ShowImage(image);
    }

    private void Increase_Click(object sender, RoutedEventArgs e) { _quantity++; QuantityText.Text = _quantity.ToString(); }
    private void Decrease_Click(object sender, RoutedEventArgs e) { _quantity = Math.Max(1, _quantity - 1); QuantityText.Text = _quantity.ToString(); }

    /// <summary>
    /// A configured product always becomes a new line. An unconfigured one merges into the
    /// unconfigured line of the same product with the same comment, as ShopWindow.AddToCart does.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var comment = CommentBox.Text.Trim();
        var line = new CartLine(_product, _quantity, _configuration, comment);
        var existing = Session.Cart.FirstOrDefault(x => x.Product.id == _product.id && x.Configuration is null && x.Comment == comment);
        if (_editLine is not null) Session.Cart[_editIndex] = line;
        else if (_configuration is null && existing is not null) Session.Cart[Session.Cart.IndexOf(existing)] = existing with { Quantity = existing.Quantity + _quantity };
        else Session.Cart.Add(line);
        Close();
    }
}
