/*
 * Main customer window of the B2B shop. It switches between a dashboard (customer details and
 * latest order) and a shop panel where products are browsed by category, searched and paged.
 * Products come from a local catalog search, a page cache keyed by search, category and page, or
 * the API, with an offline fallback to saved products. A five-minute timer and each window
 * activation re-download the catalog into local storage and rebuild the category list. The window
 * also holds the cart counter, keyboard shortcuts, sidebar collapsing, the update check and
 * logout.
 */
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;
namespace Dalmenix.Shop.Views;
public partial class ShopWindow:Window
{
 /// <summary>
 /// _cache holds API pages keyed as "search|category|page". Pages are 1-based and _totalPages is at
 /// least 1. _selectedCategory 0 means all products, and _parentCategory is where the Back button
 /// leads.
 /// </summary>
 private readonly Dictionary<string,ProductPage> _cache=new(); private List<Category> _allCategories=[]; private int _currentPage=1,_totalPages=1,_selectedCategory,_parentCategory;
 /// <summary>
 /// _syncTimer re-syncs the catalog every five minutes. _searchDebounce fires 220 ms after the last
 /// keystroke. _refreshing stops catalog syncs from overlapping. An empty _activeSearch means no
 /// search filter.
 /// </summary>
 private readonly DispatcherTimer _syncTimer=new(){Interval=TimeSpan.FromMinutes(5)}; private readonly DispatcherTimer _searchDebounce=new(){Interval=TimeSpan.FromMilliseconds(220)}; private bool _refreshing,_sidebarCollapsed; private string _activeSearch="";
 private static readonly string[] MainCategorySlugs={"landbrug","daektryksmaalere","led-belysning"};
 private static string NormalizeCategory(string value)=>new(WebUtility.HtmlDecode(value??"").Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
 /// <summary>
 /// MainCategoryItem is the id and name pair bound to each sidebar category button's Tag.
 /// </summary>
 private Category? FindMainCategory(string slug){string expected=NormalizeCategory(slug);return _allCategories.FirstOrDefault(c=>c.parent==0&&NormalizeCategory(c.slug)==expected)??_allCategories.FirstOrDefault(c=>c.parent==0&&NormalizeCategory(c.name)==expected);}private sealed record MainCategoryItem(int Id,string Name);
 /// <summary>
 /// Unhooking CartChanged on Closed keeps the shared session event from calling into a closed
 /// window. The employee button is shown only when the flag is exactly true.
 /// </summary>
 public ShopWindow(){InitializeComponent(); Welcome.Text=Session.User?.name??"Kunde"; EmployeeButton.Visibility=Session.User?.can_manage_employees==true?Visibility.Visible:Visibility.Collapsed; PopulateCustomerDetails(); Loaded+=ShopWindow_Loaded; Activated+=ShopWindow_Activated; Session.CartChanged+=Session_CartChanged; Closed+=(_,_)=>{_syncTimer.Stop(); Session.CartChanged-=Session_CartChanged;}; _syncTimer.Tick+=SyncTimer_Tick; _searchDebounce.Tick+=SearchDebounce_Tick;}
 /// <summary>
 /// Categories start from the local catalog and are replaced by the API list only when that list is
 /// non-empty. A failed API call is logged and the local list is kept. The sync and the update
 /// check are started without awaiting. Any other startup failure is logged and shown in a message
 /// box.
 /// </summary>
 private async void ShopWindow_Loaded(object sender,RoutedEventArgs e)
 {try{await Session.Catalog.InitializeAsync(); Session.Images.Cleanup(TimeSpan.FromDays(30)); _allCategories=Session.Catalog.Categories.ToList(); try{var remote=await Session.Api.CategoriesAsync(); if(remote.Count>0)_allCategories=remote; else LogService.Warning("API returnerede nul kategorier. Bruger lokal cache.");}catch(Exception ex){LogService.Error("Kunne ikke hente friske kategorier; bruger lokal cache.",ex);} BindCategories(); await SelectCategory(0,"Shoppen",0); ShowDashboard(); await LoadLatestOrderAsync(); _syncTimer.Start(); _=SynchronizeCatalogAsync(false); _=CheckForUpdateSilentlyAsync(); LogService.Info("Hovedvinduet er indlæst.");}catch(Exception ex){LogService.Error("Hovedvinduet kunne ikke indlæses.",ex);MessageBox.Show(ex.Message,"Fejl");}}
 private async Task CheckForUpdateSilentlyAsync()
 {
  try
  {
   // ToString(3) gives major.minor.build, for example "2.3.1". "2.0.0" is used when the assembly
   // has no version.
   var current=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??"2.0.0";
   var update=await Session.Api.UpdateInfoAsync(current);
   // Stays silent unless both versions parse and the remote one is strictly newer. For example,
   // "2.1.0" against an installed "2.0.3" prompts the user, while equal versions return.
   if(!Version.TryParse(update.latest_version,out var latest)||!Version.TryParse(current,out var installed)||latest<=installed)return;
   LogService.Info($"Ny version fundet: {update.latest_version}.");
   var answer=MessageBox.Show($"En ny version ({update.latest_version}) er klar. Vil du downloade og installere den nu?","Ny opdatering",MessageBoxButton.YesNo,MessageBoxImage.Information);
   // Opens the settings dialog with true, where the normal settings command passes false.
   if(answer==MessageBoxResult.Yes){LogService.Info($"Brugeren accepterede automatisk opdatering til {update.latest_version}.");new SettingsWindow(true){Owner=this}.ShowDialog();}
  }
  catch(Exception ex){LogService.Warning("Automatisk opdateringskontrol mislykkedes: "+ex.Message);}
 }
 /// <summary>
 /// The sidebar lists only top-level categories (parent 0) with a positive id, sorted by name.
 /// </summary>
 private void BindCategories()=>MainCategories.ItemsSource=_allCategories.Where(c=>c.parent==0&&c.id>0).OrderBy(c=>c.name).Select(c=>new MainCategoryItem(c.id,c.name)).ToList();
 /// <summary>
 /// Fetches page 1 of the unfiltered product list, then pages 2 up to total_pages capped at 100. If
 /// total_pages is 130, only pages 1–100 are saved. After saving, the category list is replaced and
 /// rebound, and the page cache is cleared so later loads fetch fresh data. Errors are swallowed,
 /// and a status text appears only when showStatus is true.
 /// </summary>
 private async Task SynchronizeCatalogAsync(bool showStatus) { if(_refreshing)return; _refreshing=true; try{if(showStatus)SetSyncStatus("Opdaterer produkter...");var categories=await Session.Api.CategoriesAsync(); var all=new List<Product>(); var first=await Session.Api.ProductsAsync("",0,1); all.AddRange(first.items); for(var page=2;page<=Math.Min(first.total_pages,100);page++){var next=await Session.Api.ProductsAsync("",0,page); all.AddRange(next.items);} await Session.Catalog.SaveAsync(all,categories); _allCategories=categories; BindCategories(); _cache.Clear(); if(showStatus)SetSyncStatus($"Opdateret {DateTime.Now:HH:mm}");}catch{if(showStatus)SetSyncStatus("Offline – viser gemte produkter");}finally{_refreshing=false;}}
 private void SetSyncStatus(string text){SyncStatus.Text=text;SyncStatus.Visibility=Visibility.Visible;}
 private void PopulateCustomerDetails()
 {
  // Without a logged-in user the dashboard keeps its designed text.
  var user=Session.User; if(user==null)return;
  var billing=user.billing;
  // Uses the billing address when the shipping address has no first address line.
  var shipping=string.IsNullOrWhiteSpace(user.shipping.address_1)?billing:user.shipping;
  DashboardCustomer.Text=FirstValue(billing.company,user.name,"Kunde");
  // Trim keeps a lone first or last name from carrying a stray space. When both are missing the
  // blank result is skipped.
  DashboardContact.Text=FirstValue((billing.first_name+" "+billing.last_name).Trim(),user.name,"-");
  DashboardEmail.Text=FirstValue(billing.email,user.email,"-");
  DashboardPhone.Text=FirstValue(billing.phone,"-");
  DashboardShippingAddress.Text=FormatCompanyAddress(shipping);
 }
 /// <summary>
 /// Returns the first non-blank argument, or "-" when all are blank.
 /// </summary>
 private static string FirstValue(params string[] values)=>values.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(x))??"-";
 private static string FormatCompanyAddress(Address a)
 {
  // Trim drops the joining space when the postcode or the city is missing.
  var cityLine=(a.postcode+" "+a.city).Trim();
  // Blank parts are dropped, so the address has no empty lines.
  var lines=new[]{a.company,a.address_1,a.address_2,cityLine,a.country}.Where(x=>!string.IsNullOrWhiteSpace(x));
  return string.Join("\n",lines);
 }
 /// <summary>
 /// Decodes once so that encoded tags become real tags, strips the tags, decodes again, and turns a
 /// "&amp;nbsp;" that survived both decodes into a space. For example, "&amp;amp;amp;nbsp;" becomes
 /// "&amp;amp;nbsp;", then "&amp;nbsp;", then " ". Returns an empty string for blank input.
 /// </summary>
 internal static string PlainText(string value)=>string.IsNullOrWhiteSpace(value)?"":WebUtility.HtmlDecode(Regex.Replace(WebUtility.HtmlDecode(value),"<[^>]+>",string.Empty)).Replace("&nbsp;"," ").Trim();
 private async Task LoadLatestOrderAsync()
 {
  // The loader stays visible until either branch below fills the content.
  LatestOrderLoading.Visibility=Visibility.Visible;
  LatestOrderContent.Visibility=Visibility.Collapsed;
  try
  {
   // Treats the first order in the returned list as the latest, so it depends on the order the API
   // returns.
   var latest=(await Session.Api.OrdersAsync()).FirstOrDefault();
   LatestOrderContent.Visibility=Visibility.Visible;
   // With no orders, the other fields are emptied so no text from an earlier load remains.
   if(latest==null){LatestOrderNumber.Text="Ingen ordre fundet";LatestOrderDate.Text="Du har endnu ikke afgivet en ordre.";LatestOrderRequisition.Text="";LatestOrderStatus.Text="";LatestOrderTotal.Text="";return;}
   LatestOrderNumber.Text="Ordre #"+latest.number;
   LatestOrderDate.Text="Dato: "+latest.date;
   LatestOrderRequisition.Text=string.IsNullOrWhiteSpace(latest.requisition)?"Rekvisitionsnummer: -":"Rekvisitionsnummer: "+latest.requisition;LatestOrderStatus.Text="Status: "+latest.status;
   // The total comes as HTML and is shown as plain text.
   LatestOrderTotal.Text=PlainText(latest.total);
  }
  catch{LatestOrderContent.Visibility=Visibility.Visible;LatestOrderNumber.Text="Seneste ordre kunne ikke hentes";LatestOrderDate.Text="Prøv igen senere.";LatestOrderRequisition.Text="";LatestOrderStatus.Text="";LatestOrderTotal.Text="";}
  finally{LatestOrderLoading.Visibility=Visibility.Collapsed;}
 }
 private void ShowDashboard()
 {
  // Both panel switches replay the fade-in before changing which panel is visible.
  AnimateContent();
  DashboardPanel.Visibility=Visibility.Visible;
  ShopPanel.Visibility=Visibility.Collapsed;
  DashboardNavigation.Visibility=Visibility.Visible;
  ShopNavigation.Visibility=Visibility.Collapsed;
 }
 private void ShowShop()
 {
  AnimateContent();
  DashboardPanel.Visibility=Visibility.Collapsed;
  ShopPanel.Visibility=Visibility.Visible;
  DashboardNavigation.Visibility=Visibility.Collapsed;
  ShopNavigation.Visibility=Visibility.Visible;
 }
 private async void Dashboard_Click(object sender,RoutedEventArgs e){ShowDashboard();await LoadLatestOrderAsync();}
 /// <summary>
 /// Selecting the root category also clears any search and goes back to page 1.
 /// </summary>
 private async void NewOrder_Click(object sender,RoutedEventArgs e){ShowShop();await SelectCategory(0,"Shoppen",0);}
 private async void Window_KeyDown(object sender,KeyEventArgs e)
 {
  // The Control bit is masked out, so Ctrl+Shift+K also opens the global search. The function keys
  // ignore modifiers.
  var ctrl=(Keyboard.Modifiers&ModifierKeys.Control)==ModifierKeys.Control;
  // The cart count is recomputed once the modal dialog closes.
  if(ctrl&&e.Key==Key.K){new GlobalSearchWindow{Owner=this}.ShowDialog();UpdateCartCount();e.Handled=true;return;}
  if(ctrl&&e.Key==Key.L){Cart_Click(sender,new RoutedEventArgs());e.Handled=true;return;}
  if(ctrl&&e.Key==Key.OemComma){Settings_Click(sender,new RoutedEventArgs());e.Handled=true;return;}
  if(e.Key==Key.F1){ShowDashboard();await LoadLatestOrderAsync();e.Handled=true;return;}
  if(e.Key==Key.F2){ShowShop();await SelectCategory(0,"Shoppen",0);e.Handled=true;return;}
  if(e.Key==Key.F3){OrderHistory_Click(sender,new RoutedEventArgs());e.Handled=true;return;}
  if(e.Key==Key.F4){QuickOrder_Click(sender,new RoutedEventArgs());e.Handled=true;}
 }
 private void AnimateContent()
 {
  // Fades the content from 0.35 to full opacity over 180 ms. Calling BeginAnimation again replaces
  // a fade that is still running.
  ContentHost.BeginAnimation(OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.35,1,TimeSpan.FromMilliseconds(180)){EasingFunction=new System.Windows.Media.Animation.QuadraticEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseOut}});
 }
 private void CollapseSidebar_Click(object sender,RoutedEventArgs e) => SetSidebarCollapsed(!_sidebarCollapsed);
 /// <summary>
 /// Collapses automatically below 1050 px width, but never expands again when the window grows.
 /// </summary>
 private void RootGrid_SizeChanged(object sender,SizeChangedEventArgs e) { if(e.NewSize.Width<1050 && !_sidebarCollapsed) SetSidebarCollapsed(true); }
 private void SetSidebarCollapsed(bool collapsed)
 {
  _sidebarCollapsed=collapsed;
  // The sidebar is 78 px wide collapsed and 292 px expanded. Nav buttons keep only their icon when
  // collapsed.
  SidebarColumn.Width=new GridLength(collapsed?78:292);
  Sidebar.Padding=collapsed?new Thickness(12,18,12,18):new Thickness(22,18,22,18);
  CollapseSidebarButton.Content=collapsed?"☰":"☰  SKJUL MENU";
  MenuHeading.Visibility=collapsed?Visibility.Collapsed:Visibility.Visible;
  DashboardNavButton.Content=collapsed?"⌂":"⌂  DASHBOARD";
  OrdersNavButton.Content=collapsed?"▤":"▤  ORDREHISTORIK";
  ShopNavButton.Content=collapsed?"▦":"▦  SHOPPEN";
  ShopNavButtonSecondary.Content=collapsed?"▦":"▦  SHOPPEN";
  CategoriesHeading.Visibility=collapsed?Visibility.Collapsed:Visibility.Visible;
  MainCategories.Visibility=collapsed?Visibility.Collapsed:Visibility.Visible;
  SidebarFooter.Visibility=collapsed?Visibility.Collapsed:Visibility.Visible;
  // Tooltips are set on every call, so the icon-only buttons still name their target and shortcut
  // key.
  DashboardNavButton.ToolTip="Dashboard (F1)";
  OrdersNavButton.ToolTip="Ordrehistorik (F3)";
  ShopNavButton.ToolTip="Shoppen (F2)";
  ShopNavButtonSecondary.ToolTip="Shoppen (F2)";
 }
 private async void ShopWindow_Activated(object? sender,EventArgs e)
 {UpdateCartCount(); await RefreshProductsSilently();}
 private async void SyncTimer_Tick(object? sender,EventArgs e)=>await SynchronizeCatalogAsync(false);
 private async Task RefreshProductsSilently()
 {
  // Skips activations that happen before the window has loaded or while it is hidden.
  if(!IsLoaded||!IsVisible)return;
  await SynchronizeCatalogAsync(false);
 }
 /// <summary>
 /// Decodes HTML entities, trims and lower-cases. The single Replace pass turns two spaces into
 /// one, but three spaces still leave two.
 /// </summary>
 internal static string NormalizeName(string v) => WebUtility.HtmlDecode(v??"").Trim().Replace("  "," ").ToLowerInvariant();
 private static bool CategoryNameEquals(string apiName,string expected)
  => NormalizeName(apiName)==NormalizeName(expected);
 /// <summary>
 /// Resets the search, page and search box. Clearing the box restarts the debounce, but its tick
 /// exits because the text is shorter than two characters. At the root, the tiles show all
 /// top-level categories. Otherwise they show the children of id. Back appears only when there is a
 /// parent.
 /// </summary>
 private async Task SelectCategory(int id,string title,int parent)
 { _selectedCategory=id;_parentCategory=parent;_currentPage=1;_activeSearch=""; Search.Text=""; PageTitle.Text=WebUtility.HtmlDecode(title); var subs=id==0?_allCategories.Where(c=>c.parent==0).OrderBy(c=>c.name).ToList():_allCategories.Where(c=>c.parent==id).OrderBy(c=>c.name).ToList(); Subcategories.ItemsSource=subs; Subcategories.Visibility=subs.Count>0?Visibility.Visible:Visibility.Collapsed; BackButton.Visibility=parent>0?Visibility.Visible:Visibility.Collapsed; await LoadProducts(); }
 /// <summary>
 /// A search runs against the local catalog when it has products. Up to 250 hits are split into
 /// pages of 24: 53 hits give 3 pages, and page 3 shows hits 49–53, with the page clamped into
 /// range. Otherwise a cached page is used, unless useCache is false, or else the API is called. An
 /// API result is cached, but it is not shown if the search, category or page changed during the
 /// await. If the API fails at the root and local products exist, all local products are paged
 /// instead. Any other failure ends in a message box, and the finally block always re-enables the
 /// window.
 /// </summary>
 private async Task LoadProducts(bool useCache=true,bool showLoading=true)
 { if(showLoading){LoadingOverlay.Visibility=Visibility.Visible;IsEnabled=false;} try{var key=$"{_activeSearch}|{_selectedCategory}|{_currentPage}";ProductPage data; if(!string.IsNullOrWhiteSpace(_activeSearch)&&Session.Catalog.Products.Count>0){var found=Session.Catalog.Search(_activeSearch,250);var pages=Math.Max(1,(int)Math.Ceiling(found.Count/24.0));var page=Math.Clamp(_currentPage,1,pages);data=new ProductPage(found.Skip((page-1)*24).Take(24).ToList(),page,pages,found.Count);SetSyncStatus($"{found.Count} produkter fundet lokalt");} else if(useCache&&_cache.TryGetValue(key,out var cached))data=cached; else { try{data=await Session.Api.ProductsAsync(_activeSearch,_selectedCategory,_currentPage);_cache[key]=data;if(key!=$"{_activeSearch}|{_selectedCategory}|{_currentPage}")return;} catch when(Session.Catalog.Products.Count>0 && _selectedCategory==0){var products=Session.Catalog.Products.ToList();var pages=Math.Max(1,(int)Math.Ceiling(products.Count/24.0));var page=Math.Clamp(_currentPage,1,pages);data=new ProductPage(products.Skip((page-1)*24).Take(24).ToList(),page,pages,products.Count);SetSyncStatus("Offline – viser gemte produkter");} } Products.ItemsSource=data.items;_currentPage=data.page;_totalPages=Math.Max(1,data.total_pages);PageButtons.ItemsSource=Enumerable.Range(1,_totalPages).ToList();PreviousButton.IsEnabled=_currentPage>1;NextButton.IsEnabled=_currentPage<_totalPages;ProductScroll.ScrollToTop();}catch(Exception ex){MessageBox.Show(ex.Message,"Fejl");}finally{if(showLoading){IsEnabled=true;LoadingOverlay.Visibility=Visibility.Collapsed;}}}
 /// <summary>
 /// Passes false so the API path skips the page cache. The search box is cleared only after
 /// loading, but _activeSearch keeps the term so paging stays on the results. Empty text shows all
 /// products.
 /// </summary>
 private async Task RunSearch()
 { ShowShop(); _activeSearch=Search.Text.Trim();_selectedCategory=0;_parentCategory=0;_currentPage=1;PageTitle.Text=_activeSearch==""?"Shoppen":"Søgeresultat: "+_activeSearch;Subcategories.ItemsSource=null;BackButton.Visibility=Visibility.Collapsed; await LoadProducts(false);Search.Text="";}
 /// <summary>
 /// Stop followed by Start restarts the 220 ms countdown on every keystroke.
 /// </summary>
 private void Search_TextChanged(object sender,TextChangedEventArgs e) { _searchDebounce.Stop(); _searchDebounce.Start(); }
 private async void SearchDebounce_Tick(object? sender,EventArgs e)
 { _searchDebounce.Stop(); if(Search.Text.Trim().Length<2)return;
   _activeSearch=Search.Text.Trim();_selectedCategory=0;_currentPage=1;
   ShowShop();
   PageTitle.Text="Søgeresultat: "+_activeSearch;Subcategories.ItemsSource=null;BackButton.Visibility=Visibility.Collapsed;
   // Unlike RunSearch, this keeps the typed text, may use the cache, and runs without the overlay
   // or disabling the window, so the box stays usable while typing.
   await LoadProducts(true,false);
 }
 private async void Search_KeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter)await RunSearch();}
 private async void Search_Click(object sender,RoutedEventArgs e)=>await RunSearch();
 /// <summary>
 /// Passes parent 0, so no Back button is shown for a main category.
 /// </summary>
 private async void MainCategory_Click(object sender,RoutedEventArgs e){if((sender as Button)?.Tag is not MainCategoryItem category)return; if(category.Id<=0){MessageBox.Show("Kategoridata er ikke indlæst. Prøv at genstarte programmet.","Kategorier",MessageBoxButton.OK,MessageBoxImage.Warning);return;} await SelectCategory(category.Id,category.Name,0);}
 /// <summary>
 /// Passes the subcategory's own parent so Back returns to that level.
 /// </summary>
 private async void Subcategory_Click(object sender,RoutedEventArgs e){if((sender as Button)?.Tag is Category c)await SelectCategory(c.id,c.name,c.parent);}
 /// <summary>
 /// If the parent id is no longer in the category list, for example after a resync, Back goes to
 /// the root.
 /// </summary>
 private async void Back_Click(object sender,RoutedEventArgs e){var parent=_allCategories.FirstOrDefault(c=>c.id==_parentCategory);if(parent!=null)await SelectCategory(parent.id,parent.name,parent.parent);else await SelectCategory(0,"Shoppen",0);}
 private async void All_Click(object sender,RoutedEventArgs e){ShowShop();_activeSearch="";Search.Text="";await SelectCategory(0,"Shoppen",0);}
 private async void Previous_Click(object sender,RoutedEventArgs e){if(_currentPage>1){_currentPage--;await LoadProducts(showLoading:true);}}
 private async void Next_Click(object sender,RoutedEventArgs e){if(_currentPage<_totalPages){_currentPage++;await LoadProducts(showLoading:true);}}
 /// <summary>
 /// The page buttons carry their page number in Tag. Clicking the current page does nothing.
 /// </summary>
 private async void Page_Click(object sender,RoutedEventArgs e){if((sender as Button)?.Tag is int p&&p!=_currentPage){_currentPage=p;await LoadProducts(showLoading:true);}}
 private async void Add_Click(object sender,RoutedEventArgs e)
 { e.Handled=true; if((sender as Button)?.Tag is not Product p)return; if(p.configurator!=null){OpenProduct(p);return;} AddToCart(p); UpdateCartCount(); await AnimateToCart(p.image,(FrameworkElement)sender); }
 /// <summary>
 /// Adds to an existing line for the same product only when that line has no configuration,
 /// replacing it with a copy whose quantity is one higher. Configured lines are never merged.
 /// </summary>
 private static void AddToCart(Product p){var line=Session.Cart.FirstOrDefault(x=>x.Product.id==p.id&&x.Configuration==null);if(line!=null){var index=Session.Cart.IndexOf(line);Session.Cart[index]=line with{Quantity=line.Quantity+1};}else Session.Cart.Add(new(p,1,null,""));}
 /// <summary>
 /// A 72 px copy of the product image flies from the clicked button to the cart button.
 /// </summary>
 private async Task AnimateToCart(string imageUrl,FrameworkElement source)
 { try{var img=new Image{Width=72,Height=72,Stretch=Stretch.Uniform,Opacity=.95,Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(imageUrl))};
    // Both points are converted into RootGrid's coordinate space and used as the image's Canvas
    // position. The −36 offset centres the 72 px image on the button.
    AnimationLayer.Children.Add(img); var start=source.TransformToAncestor(RootGrid).Transform(new Point(source.ActualWidth/2-36,source.ActualHeight/2-36)); var end=CartButton.TransformToAncestor(RootGrid).Transform(new Point(CartButton.ActualWidth/2-20,CartButton.ActualHeight/2-20));
    Canvas.SetLeft(img,start.X); Canvas.SetTop(img,start.Y); var dur=TimeSpan.FromMilliseconds(550); var ease=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut};
    // Movement and shrinking to 0.35 take 550 ms. The fade starts at 360 ms and also lasts 550 ms,
    // so it ends at about 910 ms.
    var ax=new System.Windows.Media.Animation.DoubleAnimation(start.X,end.X,dur){EasingFunction=ease}; var ay=new System.Windows.Media.Animation.DoubleAnimation(start.Y,end.Y,dur){EasingFunction=ease}; var shrink=new System.Windows.Media.Animation.DoubleAnimation(1,.35,dur){EasingFunction=ease}; var fade=new System.Windows.Media.Animation.DoubleAnimation(1,0,dur){BeginTime=TimeSpan.FromMilliseconds(360)}; img.RenderTransformOrigin=new Point(.5,.5); var scale=new System.Windows.Media.ScaleTransform(1,1); img.RenderTransform=scale; var tcs=new TaskCompletionSource();
    // The image is removed only after the fade completes. Any error, such as a bad image URL, is
    // swallowed, and the cart change stays.
    fade.Completed+=(_,_)=>tcs.SetResult(); img.BeginAnimation(Canvas.LeftProperty,ax); img.BeginAnimation(Canvas.TopProperty,ay); scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,shrink); scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,shrink); img.BeginAnimation(OpacityProperty,fade); await tcs.Task; AnimationLayer.Children.Remove(img);}catch{} }
 private void Product_Click(object sender,MouseButtonEventArgs e){if((sender as Border)?.Tag is Product p)OpenProduct(p);}
 private void ViewProduct_Click(object sender,RoutedEventArgs e){e.Handled=true;if((sender as Button)?.Tag is Product p)OpenProduct(p);}
 /// <summary>
 /// The product window is modal, so the cart count is refreshed after it closes.
 /// </summary>
 private void OpenProduct(Product p){new ProductWindow(p){Owner=this}.ShowDialog();UpdateCartCount();}
 private void Cart_Click(object sender,RoutedEventArgs e){new CartWindow{Owner=this}.ShowDialog();UpdateCartCount();}
 private void QuickOrder_Click(object sender,RoutedEventArgs e){new QuickOrderWindow{Owner=this}.ShowDialog();UpdateCartCount();}
 private void LedOrder_Click(object sender,RoutedEventArgs e){new LedOrderWindow{Owner=this}.ShowDialog();}
 private void OrderHistory_Click(object sender,RoutedEventArgs e){new OrderHistoryWindow{Owner=this}.ShowDialog();UpdateCartCount();}
 /// <summary>
 /// Counts items, not lines: two lines with quantities 3 and 1 show 4.
 /// </summary>
 private void UpdateCartCount()=>CartCount.Text=Session.Cart.Sum(x=>x.Quantity).ToString();
 /// <summary>
 /// Dispatcher.Invoke runs the update on the window's thread even when the event is raised from
 /// another thread.
 /// </summary>
 private void Session_CartChanged(object? sender, EventArgs e)=>Dispatcher.Invoke(UpdateCartCount);
 private void SystemStatus_Click(object sender,RoutedEventArgs e){new SystemStatusWindow{Owner=this}.ShowDialog();}
 private void Support_Click(object sender,RoutedEventArgs e){new SupportWindow{Owner=this}.ShowDialog();}
 /// <summary>
 /// Checks the permission here as well, not only through the button's visibility.
 /// </summary>
 private void Employee_Click(object sender,RoutedEventArgs e){if(Session.User?.can_manage_employees!=true)return;new EmployeeWindow{Owner=this}.ShowDialog();}
 private void Settings_Click(object sender,RoutedEventArgs e){new SettingsWindow(false){Owner=this}.ShowDialog();}
 private void Logout_Click(object sender,RoutedEventArgs e)
 { if(MessageBox.Show("Vil du logge ud af Dalmenix B2B System?","Log ud",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return; _syncTimer.Stop(); Services.CredentialStore.Clear();Session.Api.SetToken("");Session.User=null;Session.Cart.Clear();new LoginWindow().Show();Close(); }
}
