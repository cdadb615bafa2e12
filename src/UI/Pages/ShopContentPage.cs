/*
 * Loads the product menu from the agent API when the page loads, turns it into ShopVm rows, and
 * shows them in a grid filtered by category buttons built from the menu's distinct categories.
 * Add, plus and minus buttons carry a product id in their Tag and edit _cart in place, after which
 * RefreshCart rebuilds the cart list, item count, total and empty/footer visibility. Checkout
 * sends product ids with quantities plus an optional promo code and clears the cart only when the
 * order is accepted. The "*" tag means "all categories" and is shared by BuildFilters,
 * StyleFilters and ApplyFilter.
 */
namespace mimeNo.UI.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.UI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Shop: product grid + cart order.
/// </summary>
public sealed partial class ShopContentPage : Page
{
    /// <summary>
    /// Grid row; Stock is -1 when the backend sends no stock value.
    /// </summary>
    public sealed class ShopVm
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Category { get; init; } = "";
        public int Price { get; init; }
        public int Stock { get; init; } = -1;
        public string PriceText => CurrencyFormatter.Num(Price) + " " + Localizer.L("common.currency");
    }

    /// <summary>
    /// Replaced on each successful load and left untouched when loading throws, so a failed reload
    /// keeps the earlier menu on screen.
    /// </summary>
    private List<ShopVm> _all = new();

    /// <summary>
    /// Mutable so the plus and minus handlers can change Quantity on the stored line.
    /// </summary>
    public sealed class CartVm
    {
        public string ProductId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Price { get; set; }
        public int Quantity { get; set; } = 1;
        public string QtyText => Quantity.ToString();
        public string LineTotalText => CurrencyFormatter.Num(Price * Quantity) + " " + Localizer.L("common.currency");
    }

    /// <summary>
    /// Holds the cart's real state; CartList is bound to copies rebuilt by RefreshCart.
    /// </summary>
    private readonly List<CartVm> _cart = new();
    /// <summary>
    /// Blocks a second order while CreateOrderAsync is still awaited.
    /// </summary>
    private bool _checkingOut;
    private string _filter = "*";

    public ShopContentPage()
    {
        InitializeComponent();
        // Runs before any menu arrives, so the empty-cart state and zero totals show at once.
        RefreshCart();
        // Fires on every Loaded event, so each visit to the page fetches the menu again.
        Loaded += async (_, _) => await LoadMenuAsync();
    }

    private async Task LoadMenuAsync()
    {
        try
        {
            var items = await App.AgentApi.GetMenuAsync();
            // A null array and an empty one are handled alike: the grid is cleared and the
            // empty-menu notice shown.
            if (items is not { Length: > 0 })
            {
                _all = new List<ShopVm>();
                ProductsGrid.ItemsSource = null;
                EmptyMenu.Visibility = Visibility.Visible;
                BuildFilters();
                return;
            }
            // The int cast drops any fraction of the price, and a blank category falls under the
            // localized misc label.
            _all = items.Select(p => new ShopVm
            {
                Id = p.Id,
                Name = p.Name,
                Category = string.IsNullOrWhiteSpace(p.Category) ? Localizer.L("shop.misc") : p.Category,
                Price = (int)p.Price,
                Stock = p.Stock ?? -1,
            }).ToList();
            EmptyMenu.Visibility = Visibility.Collapsed;
            // Reset because the previously chosen category may not exist in the new menu.
            _filter = "*";
            BuildFilters();
            ApplyFilter();
            AgentLogger.Info($"ShopContentPage: {items.Length} products (backend).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("ShopContentPage menu load failed: " + ex.Message);
            EmptyMenu.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void BuildFilters()
    {
        FilterBar.Children.Clear();
        var cats = new List<string> { "*" };
        // Categories differing only in letter case yield one button, keeping the first spelling,
        // which matches the case-insensitive compare in ApplyFilter.
        cats.AddRange(_all.Select(i => i.Category).Distinct(StringComparer.OrdinalIgnoreCase));
        foreach (var c in cats)
        {
            var b = new Button
            {
                Tag = c,
                Content = c == "*" ? Localizer.L("shop.all") : c,
                CornerRadius = new(9),
                Padding = new(16, 8, 16, 8),
                BorderThickness = new(1),
                FontSize = 13,
            };
            b.Click += OnFilterClick;
            FilterBar.Children.Add(b);
        }
        // The buttons are new, so the highlight for _filter has to be applied again.
        StyleFilters();
    }

    private void StyleFilters()
    {
        var accent = (Brush)Application.Current.Resources["BrandRedBrush"];
        var baseBg = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
        var baseBr = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255));
        var white = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        foreach (UIElement ch in FilterBar.Children)
        {
            if (ch is not Button b) continue;
            // Exact ordinal match on the Tag, unlike the case-insensitive match ApplyFilter uses.
            bool a = (b.Tag as string) == _filter;
            b.Background = a ? accent : baseBg;
            b.BorderBrush = a ? accent : baseBr;
            b.Foreground = white;
        }
    }

    private void OnOpenOrders(object sender, RoutedEventArgs e)
    {
        ShellPage.Current?.NavigateScreen("orders");
    }

    private void OnFilterClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string c)
        {
            _filter = c;
            StyleFilters();
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        // "*" binds _all itself; any other category binds a new filtered list.
        ProductsGrid.ItemsSource = _filter == "*"
            ? _all
            : _all.Where(i => string.Equals(i.Category, _filter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnAddToCart(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose product id is missing or no longer in _all, such as after a reload.
        if (sender is not Button b || b.Tag is not string id || string.IsNullOrEmpty(id)) return;
        var it = _all.FirstOrDefault(i => i.Id == id);
        if (it == null) return;
        // One cart line per product id; adding the same product again only raises its quantity.
        var existing = _cart.FirstOrDefault(c => c.ProductId == id);
        if (existing != null)
        {
            existing.Quantity++;
        }
        else
        {
            // Name and price are copied when added, so a later menu reload leaves existing cart
            // lines unchanged.
            _cart.Add(new CartVm { ProductId = id, Name = it.Name, Price = it.Price });
        }
        RefreshCart();
    }

    private void OnCartPlus(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var line = _cart.FirstOrDefault(c => c.ProductId == id);
        if (line == null) return;
        line.Quantity++;
        RefreshCart();
    }

    private void OnCartMinus(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var line = _cart.FirstOrDefault(c => c.ProductId == id);
        if (line == null) return;
        line.Quantity--;
        // A line dropping to zero is removed, e.g. quantity 1 minus one disappears from the cart.
        if (line.Quantity <= 0) _cart.Remove(line);
        RefreshCart();
    }

    private void OnCartClear(object sender, RoutedEventArgs e)
    {
        _cart.Clear();
        RefreshCart();
    }

    private async void OnCheckout(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0 || _checkingOut) return;
        // Lines with an empty product id are dropped; if none remain, nothing is sent.
        var items = _cart
            .Where(c => !string.IsNullOrEmpty(c.ProductId))
            .Select(c => (c.ProductId, c.Quantity))
            .ToArray();
        if (items.Length == 0) return;
        _checkingOut = true;
        try
        {
            // A blank or whitespace-only promo code is sent as null.
            var promo = PromoInput?.Text?.Trim();
            var (ok, error) = await App.AgentApi.CreateOrderAsync((items, string.IsNullOrEmpty(promo) ? null : promo));
            // On failure the cart and promo text are kept for another try; the server's error text
            // is shown when present, otherwise a generic message.
            if (ok)
            {
                NotificationService.ShowInfo(Localizer.L("shop.orderAccepted"), Localizer.L("shop.orderAcceptedBody"));
                _cart.Clear();
                if (PromoInput != null) PromoInput.Text = "";
                RefreshCart();
            }
            else
                NotificationService.ShowError(Localizer.L("common.error"),
                    string.IsNullOrEmpty(error) ? Localizer.L("shop.orderFailedBody") : error!);
        }
        finally
        {
            // Cleared in finally so a throwing API call does not lock out later checkouts.
            _checkingOut = false;
        }
    }

    private void RefreshCart()
    {
        // New copies give the list a fresh collection each time, since CartVm raises no change
        // notifications and edited quantities would otherwise not show.
        CartList.ItemsSource = _cart.Select(c => new CartVm
        {
            ProductId = c.ProductId,
            Name = c.Name,
            Price = c.Price,
            Quantity = c.Quantity
        }).ToList();
        // Counts units, not lines: 2 × 100 plus 1 × 50 gives 3 items and a total of 250.
        int sum = _cart.Sum(c => c.Quantity);
        int total = _cart.Sum(c => c.Price * c.Quantity);
        CartCount.Text = string.Format(Localizer.L("shop.itemsCount"), sum);
        CartTotal.Text = CurrencyFormatter.Num(total) + " " + Localizer.L("common.currency");
        CartEmpty.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CartFooter.Visibility = _cart.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
