/*
 * Adds an extra printed block after a cash register cheque, listing the loyalty calculation's
 * order notes, gift items, promotion discounts, bonus points written off and the guest's bonus
 * balance. BeforeDoCheckAction is the only hook that does work. It loads the order and asks the
 * loyalty service for a calculation, then appends one section at a time to a single XML markup
 * element. Each section has its own try block, so a failing section is logged and skipped while
 * the others still print. For split orders, running point totals are kept in the local cache under
 * the parent order id and updated on every child cheque. The settings and the loyalty service are
 * swapped when the remote configuration changes.
 */
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Document = Resto.Front.Api.Data.Print.Document;
using IOperationService = Resto.Front.Api.IOperationService;
using PostResult = Resto.Front.Api.Data.Device.Results.PostResult;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Cheque task processor that is never primary and only adds content before a cheque is
    /// printed; every other device hook is left empty.
    /// </summary>
    [Precreation]
    public sealed class ChequeTaskProcessor : MarshalByRefObject, Resto.Front.Api.Devices.IChequeTaskProcessor, IDisposable
    {
        #region [ -------------- Private Vars -------------- ]

        /// <summary>
        /// Holds the configuration-change subscription made in the constructor so that Dispose can
        /// end it.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        #endregion


        #region [ -------------- Private Properties -------------- ]

        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly ILocalCacheService _localCacheService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly IAssortmentService _assortmentService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Not readonly: the throttled subscription replaces it, which can happen on the throttle
        /// scheduler's thread while a cheque is being built.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Resolved again after each applied configuration change, so it cannot be readonly.
        /// </summary>
        private ILoyaltySailPlayService _loyaltyService;

        #endregion


        #region [ -------------- Private Methods -------------- ]

        /// <summary>
        /// Resolves every dependency from the given scope once and takes a snapshot of the current
        /// settings before subscribing to later changes.
        /// </summary>
        public ChequeTaskProcessor(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _orderPaymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _assortmentService = lifetimeScope.Resolve<IAssortmentService>();
            _loyaltyService = lifetimeScope.Resolve<ILoyaltySailPlayService>();
            _localCacheService = lifetimeScope.Resolve<ILocalCacheService>();
            _externalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = _configurationService.Get();

            // Null notifications are dropped, and Throttle waits for one quiet second before
            // applying a change. For example, changes at 0 s and 0.5 s produce a single update at
            // about 1.5 s that carries only the second value.
            _configurationService.Changed
                .WhereNotNull()
                .Throttle(1.Seconds())
                .Subscribe(
                    item =>
                    {
                        _config = item;
                        // Resolved from the same scope after each applied change; whether a new
                        // instance comes back depends on how the service is registered.
                        _loyaltyService = lifetimeScope.Resolve<ILoyaltySailPlayService>();
                    })
                .DisposeWith(_disposable);
        }

        #endregion


        #region [ -------------- Public Methods -------------- ]

        public bool IsPrimary => false;

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so the host's cross-domain
        /// proxy does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Builds the after-cheque document in this order: text blocks, gifts, discounts and
        /// totals, then user points. Returning an empty result means nothing is added; returning
        /// null is used when there is no order id or the calculation did not succeed.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // A disabled plugin, or a setting that turns the extra information off, ends the
            // method at once with an empty result.
            if (_config.PluginDisabled)
            {
                return new BeforeDoCheckActionResult();
            }

            if (!_config.PrintAdditionalInformation)
            {
                return new BeforeDoCheckActionResult();
            }

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // Builds a log key in the form "number/id", used by every timing warning for this
                // cheque.
                var orderKey = $"{chequeTask.OrderNumber}/{chequeTask.OrderId}";
                _logger.Information("[{orderInfo}] - {MethodName} {@Device}", orderKey, nameof(BeforeDoCheckAction), device);

                if (chequeTask?.OrderId == null)
                {
                    return null;
                }

                var order = ExecuteMethodWithStopwatch(orderKey, "Get current order",
                    () => _operationService.GetOrderById(chequeTask.OrderId));

                // Root of the printed markup. Every section below adds its children here, and only
                // this element is returned as the document.
                var afterCheque = new System.Xml.Linq.XElement("left");
                var calc = ExecuteMethodWithStopwatch(orderKey, "Get CalcData",
                    () => _loyaltyService.GetCalc(order));

                // Without a successful calculation none of the sections can be built, so no extra
                // document is produced.
                if (calc == null || calc.Status != ResponceStatus.Success)
                {
                    return null;
                }

                // Points and discount are fetched once here and reused for the totals section and
                // the split-order balance.
                var points = ExecuteMethodWithStopwatch(orderKey, "Get points",
                    () => _orderPaymentService.GetPointsCount(order));

                var discount = ExecuteMethodWithStopwatch(orderKey, "Get discount",
                    () => _orderDiscountService.GetOrderDiscount(order));

                try
                {
                    ExecuteMethodWithStopwatch(orderKey, "Add about order to cheque", () =>
                    {
                        // Prints a heading, then one line per text block. A page-break element
                        // goes between blocks but not after the last one, so three blocks give
                        // three lines and two breaks.
                        if (calc.Cart.TextBlocks.Any())
                        {
                            afterCheque.Add(new System.Xml.Linq.XElement("line"));
                            afterCheque.Add(new System.Xml.Linq.XElement("left", "Подробнее о заказе:"));
                            calc.Cart.TextBlocks.Select((text, index) => new { text, index })
                                .ToList().ForEach(item =>
                                {
                                    var itemText = item.text.Value;
                                    afterCheque.Add(new System.Xml.Linq.XElement("left", itemText));
                                    if (calc.Cart.TextBlocks.Count != item.index + 1)
                                    {
                                        afterCheque.Add(new System.Xml.Linq.XElement("np"));
                                    }
                                });
                        }
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                try
                {
                    // A position counts as a gift when its new price is fully covered by points
                    // (new price minus point discount is zero) while its list price is not zero.
                    // For example, price 100, new price 30 and point discount 30 is a gift. The
                    // query is lazy, so it runs at Any and again at ToList rather than inside the
                    // timed call.
                    var positions = ExecuteMethodWithStopwatch(orderKey, "Get positions", () =>
                        calc.Cart.Positions
                            .Where(item => item.NewPrice - item.DiscountPoints == 0 && item.Price != 0));

                    if (positions.Any())
                    {
                        ExecuteMethodWithStopwatch(orderKey, "Add gifts to cheque", () =>
                        {
                            afterCheque.Add(new System.Xml.Linq.XElement("line"));
                            afterCheque.Add(new System.Xml.Linq.XElement("left", "Подарки:"));
                            positions.ToList().ForEach(item =>
                            {
                                // The local assortment name is preferred, with the calculation's
                                // product name used when no local product matches the SKU.
                                var product = _assortmentService.GetProductByIdentifier(item.Product.Sku);
                                afterCheque.Add(
                                    new System.Xml.Linq.XElement("left", " " + (product?.Name ?? item.Product.Name)));
                            });
                        });
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                try
                {
                    // The discount section prints only when the combined value is positive. For
                    // example, a discount of 50 and 20 points gives a total of 70, printed as
                    // "-70.00".
                    var total =
                        discount +
                        points;

                    if (total > 0)
                    {
                        afterCheque.Add(new System.Xml.Linq.XElement("line"));

                        // Points are printed as they come, while discount amounts use two decimal
                        // places.
                        if (points > 0)
                        {
                            afterCheque.Add(new System.Xml.Linq.XElement("pair",
                                new System.Xml.Linq.XAttribute("left", "Списано бонусов:"),
                                new System.Xml.Linq.XAttribute("right", $"-{points}")));
                        }

                        if (discount > 0)
                        {
                            ExecuteMethodWithStopwatch(orderKey, "Add discount to cheque", () =>
                            {
                                afterCheque.Add(new System.Xml.Linq.XElement("pair",
                                    new System.Xml.Linq.XAttribute("left", "Скидка по акциям:"),
                                    new System.Xml.Linq.XAttribute("right", $"-{discount:0.00}")));
                                // For a split order, only discounted positions whose SKU appears
                                // in this child order's products are listed. For an ordinary order
                                // this stays null and every discounted position is printed.
                                System.Collections.Generic.IEnumerable<Product> orderProducts = null;
                                if (order.GetParentId(_externalDataService, _localCacheService).HasValue)
                                {
                                    orderProducts = order.Items.GetProducts(_sailPlayBasketService.GetSendingSettings());
                                }

                                calc.Cart.Positions.Where(item => item.Discount > 0).ToList()
                                    .ForEach(item =>
                                    {
                                        if (orderProducts != null && !orderProducts.Any(x =>
                                                x.Sku.Equals(item.Product.Sku)))
                                        {
                                            return;
                                        }

                                        var discountLocal = item.Discount;

                                        var productName = "";
                                        // A failed name lookup is caught per position, so the
                                        // discount line still prints with an empty name instead of
                                        // losing the whole section.
                                        try
                                        {
                                            productName = _assortmentService
                                                .GetProductByIdentifier(item.Product.Sku)
                                                ?.Name ?? item.Product.Name;
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.Error(e, e.Message);
                                        }

                                        afterCheque.Add(
                                            new System.Xml.Linq.XElement("pair",
                                                new System.Xml.Linq.XAttribute("left", $" {productName}"),
                                                new System.Xml.Linq.XAttribute("right",
                                                    $"-{discountLocal:0.00}")));
                                    });
                            });
                        }

                        // Closing separator, then the grand total of discount plus points.
                        afterCheque.Add(new System.Xml.Linq.XElement("line"));

                        afterCheque.Add(new System.Xml.Linq.XElement("pair",
                            new System.Xml.Linq.XAttribute("left", "Итого скидка:"),
                            new System.Xml.Linq.XAttribute("right", $"-{total:0.00}")));
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                try
                {
                    // The balance section is printed only when user data is found for the order.
                    var user = ExecuteMethodWithStopwatch(orderKey, "Get UserData",
                        () => _orderUserService.GetUserData(order));

                    if (user != null)
                    {
                        // This parent id comes from the loyalty service, while the discount
                        // section above uses the order extension. A non-null value sends printing
                        // down the split-order path, which keeps its totals in the cache.
                        var parentId = _loyaltyService.GetParentId(order);
                        if (parentId != null)
                        {
                            ExecuteMethodWithStopwatch(orderKey, "Add User data to split cheque", () =>
                                this.AddUserDataToSplitCheque(in afterCheque, in user, in calc, in points,
                                    order.Id, parentId));
                        }
                        else
                        {
                            ExecuteMethodWithStopwatch(orderKey, "Add User data to cheque", () =>
                                this.AddUserDataToCheque(in afterCheque, in user, in calc));
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }

                // Only the successful path stops the stopwatch before logging; the catch below
                // logs the elapsed time while it is still running.
                stopwatch.Stop();
                _logger.Information("[{OrderNum}:{OrderId}] - {MethodName} executing time method: {Elapsed}",
                    chequeTask.OrderNumber,
                    chequeTask.OrderId,
                    nameof(BeforeDoCheckAction),
                    stopwatch.Elapsed);

                return new BeforeDoCheckActionResult
                {
                    AfterCheque = new List<Document>
                    {
                        new Document
                        {
                            Markup = afterCheque
                        }
                    }
                };
            }
            catch (Exception e)
            {
                // Any error not caught by a section ends the method with an empty result, so the
                // cheque prints without the extra block.
                _logger.Error(e, e.Message);
                _logger.Information("[{OrderNum}:{OrderId}] - {MethodName} executing time method: {Elapsed}",
                    chequeTask.OrderNumber,
                    chequeTask.OrderId,
                    nameof(BeforeDoCheckAction),
                    stopwatch.Elapsed);

                return new BeforeDoCheckActionResult();
            }
        }

        /// <summary>
        /// Prints the balance before the operation, the points earned, the points written off and
        /// the balance after. For example, 500 confirmed, 120 written off by positions and 30
        /// earned gives 410. The cast to int truncates any fraction.
        /// </summary>
        private void AddUserDataToCheque(in System.Xml.Linq.XElement afterCheque, in UserData user,
            in CalcData calc)
        {
            afterCheque.Add(new System.Xml.Linq.XElement("line"));

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Бонусов (до операции):"),
                    new System.Xml.Linq.XAttribute("right", $"{user.Points.Confirmed}")));

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Накоплено бонусов:"),
                    new System.Xml.Linq.XAttribute("right",
                        $"{calc.Cart.TotalPoints}")));

            // The write-off amount here is summed from the calculation's positions, not taken from
            // the payment service's point count.
            var summaryPoints = calc.Cart.Positions.Sum(x => x.DiscountPoints);

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Списано бонусов:"),
                    new System.Xml.Linq.XAttribute("right",
                        $"{summaryPoints:0}")));

            afterCheque.Add(new System.Xml.Linq.XElement("line"));

            var currentPoints = (int) (user.Points.Confirmed - summaryPoints + calc.Cart.TotalPoints);
            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Бонусов (после операции):"),
                    new System.Xml.Linq.XAttribute("right", $"{currentPoints}")));
        }

        /// <summary>
        /// Split-order variant: point totals shared by all child cheques of one parent are read
        /// from the cache, added to for this child, and written back. Each child's "before" and
        /// "after" figures therefore follow on from the children printed earlier. parentId must be
        /// non-null, because .Value is read.
        /// </summary>
        private void AddUserDataToSplitCheque(in System.Xml.Linq.XElement afterCheque, in UserData user,
            in CalcData calc, in decimal points, Guid orderId, Guid? parentId = null)
        {
            var splitOrderData = _localCacheService.Get<SailPlayOrder>("order", parentId.Value);

            // The distribution of earned points among child orders is worked out only when the
            // cached entry has none yet, usually on the first child cheque. It is keyed by order
            // id as a string.
            if (splitOrderData.AddedPoints?.Any() != true)
            {
                // Picks the open orders whose ids are listed as children of the cached parent
                // entry.
                var listChildOrder = _operationService.GetOrders(false, false).Where(entity =>
                        splitOrderData.ChildOrderIds.Contains(entity.Id))
                    .ToList();
                splitOrderData.AddedPoints = listChildOrder
                    .GetPointToOrders(calc.Cart)
                    .ToDictionary(pair => pair.Key.ToString(), pair => pair.Value);
            }

            afterCheque.Add(new System.Xml.Linq.XElement("line"));

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Бонусов (до операции):"),
                    new System.Xml.Linq.XAttribute("right",
                        $"{(user.Points.Confirmed - splitOrderData.SailPointConfirmDiscount):0}")));

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Накоплено бонусов:"),
                    new System.Xml.Linq.XAttribute("right",
                        $"{splitOrderData.AddedPoints[orderId.ToString()]:0}")));


            var summaryPoints = calc.Cart.Positions.Sum(x => x.DiscountPoints);

            // Prints the payment service's point count for this child order.
            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Списано бонусов:"),
                    new System.Xml.Linq.XAttribute("right",
                        $"{points:0}")));

            afterCheque.Add(new System.Xml.Linq.XElement("line"));

            // Cumulative totals grow by this child's figures before the balance is computed. For
            // example, with 500 confirmed, child A writing off 100 and earning 20, and child B
            // writing off 50 and earning 10, the printed balance is 420 after A and 380 after B.
            splitOrderData.SailPointConfirmDiscount += points;
            splitOrderData.SailPointAddedPoints += splitOrderData.AddedPoints[orderId.ToString()];

            var currentPoints = (int) (user.Points.Confirmed - splitOrderData.SailPointConfirmDiscount +
                                       splitOrderData.SailPointAddedPoints);

            afterCheque.Add(
                new System.Xml.Linq.XElement("pair",
                    new System.Xml.Linq.XAttribute("left", "Бонусов (после операции):"),
                    new System.Xml.Linq.XAttribute("right", $"{currentPoints}")));

            // Writes the updated totals back under the parent id so the next child cheque starts
            // from them. If an earlier line throws, the cache keeps its previous state.
            _localCacheService.Insert("order", splitOrderData, parentId.Value);
        }

        /// <summary>
        /// Runs the function and logs a warning naming the step when it takes longer than two
        /// seconds. Exceptions pass straight to the caller without that warning.
        /// </summary>
        private T ExecuteMethodWithStopwatch<T>(string orderInfo, string funcInfo, Func<T> func)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var result = func.Invoke();
            stopwatch.Stop();
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(2))
            {
                _logger.Warning("[{order}] - to very loong executing method\r\n" +
                                "Execute: {info}\r\n" +
                                "Elapsed: {elapsed}", orderInfo, funcInfo, stopwatch.Elapsed);
            }

            return result;
        }

        /// <summary>
        /// Same timing rule as the generic overload, for steps that return nothing.
        /// </summary>
        private void ExecuteMethodWithStopwatch(string orderInfo, string funcInfo, Action action)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            action.Invoke();
            stopwatch.Stop();
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(2))
            {
                _logger.Warning("[{order}] - to very loong executing method\r\n" +
                                "Execute: {info}\r\n" +
                                "Elapsed: {elapsed}", orderInfo, funcInfo, stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// The remaining session, pay-in, pay-out, report and after-cheque hooks are part of the
        /// interface and do nothing here.
        /// </summary>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier,
            IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
            bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser,
            IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser,
            IViewManager viewManager)
        {
        }

        /// <summary>
        /// Ends the configuration subscription; after this, remote setting changes are no longer
        /// applied.
        /// </summary>
        public void Dispose()
        {
            _disposable?.Dispose();
        }

        #endregion
    }
}
