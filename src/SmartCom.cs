/*
 * Connects the application to a SmartCOM server through StServerClass and serves four roles on one
 * shared connection: security list, tick stream, order book and trading. Each streaming role has a
 * working flag. Subscribe or Activate sets the flag, then either starts that role's server listens
 * at once or calls Connect, which starts the checker thread. Server_Connected replays the listens
 * for every flagged role, and Server_Disconnected notifies them. When the last active role
 * unsubscribes, the server connection is closed. The Server_ methods take row-by-row data and
 * order events and turn them into the application's types for the registered handlers.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Collections.Generic;
using QScalp.Market;
using StClientLib;

namespace QScalp.SmartComConnector
{
    internal sealed partial class SmartCom :
        ISecListProvider, ITicksProvider, IStockProvider, ITrader, IConnector, IDisposable
    {
        /// <summary>
        /// svcName serves both as the service name given to ServiceController and as the process
        /// name KillerProc searches for; the strings are status texts passed to handlers.
        /// </summary>
        const string
            svcName = "SmartCom2",
            strConnected = "Соединение установлено",
            strDisconnected = "Соединение разорвано",
            strConnectError = "Ошибка подключения: ",
            strDisconnectError = "Ошибка при отключении: ";

        /// <summary>
        /// The stop wait polls every svcStopSleep ms for svcStopTries rounds, so at most about 10 *
        /// 200 = 2000 ms; waitForThread is the Join timeout in ms before the checker thread is
        /// aborted.
        /// </summary>
        const int
            svcStopSleep = 10,
            svcStopTries = 200,
            waitForThread = 2000;

        #region GetSecList
        /// <summary>
        /// Collects rows across Server_AddSymbol calls; it is null between batches and created on
        /// the first row.
        /// </summary>
        SecList secList;
        Action<SecList> secListCallback;
        /// <summary>
        /// Maps a server type code to the group label stored in the list; symbols whose type is not
        /// a key here are dropped.
        /// </summary>
        Dictionary<string, string> typeFilter = new Dictionary<string, string>();

        /// <summary>
        /// When connected, the filter is refilled and symbols are requested; the list arrives later
        /// through Server_AddSymbol, which passes it to secListCallback after the last row. On
        /// failure the callback runs at once with a list that carries only Error. In both cases the
        /// callback is stored.
        /// </summary>
        void ISecListProvider.GetSecList(Action<SecList> callback)
        {
            try
            {
                if (IsConnected)
                {
                    // Cleared before refilling, because Dictionary.Add throws on a key that is
                    // already present when GetSecList is called again.
                    typeFilter.Clear();
                    typeFilter.Add("FUT", "Фьючерсы");
                    typeFilter.Add("EQBR", "А1-Акции");
                    typeFilter.Add("EQBS", "А2-Акции");
                    typeFilter.Add("EQNL", "Б-Акции");
                    typeFilter.Add("EQNE", "Внесписочные акции");
                    typeFilter.Add("ST", "ST-Акции");
                    typeFilter.Add("IDX", "Индексы");
                    typeFilter.Add("IDXIQ", "Индексы IQ");
                    server.GetSymbols();
                }
                else throw new Exception("SmartCOM не подключен к серверу");
            }
            catch (Exception e)
            {
                var l = new SecList();
                l.Error = e.Message;
                callback(l);
            }
            secListCallback = callback;
        }

        void Server_AddSymbol(
            int row,
            int nrows,
            string symbol,
            string short_name,
            string long_name,
            string type,
            int decimals,
            int lot_size,
            double punkt,
            double step,
            string sec_ext_id,
            string sec_exch_name,
            DateTime expiry_date,
            double days_before_expiry,
            double strike)
        {
            if (secList == null) secList = new SecList();

            // Outside RTS_FUT the step comes from decimals: with decimals 2 it is 1 / 10^2 = 0.01.
            // RTS_FUT rows keep the step sent by the server.
            if (sec_exch_name != "RTS_FUT")
                step = 1 / Math.Pow(10, decimals);

            string stype;
            if (typeFilter.TryGetValue(type, out stype))
                secList.Add(short_name, symbol, stype, string.Empty, step);

            // row is zero-based, so row nrows-1 is the last. The finished list is delivered and
            // reset, so the next batch starts empty.
            if (row == nrows - 1)
            {
                secListCallback(secList);
                secList = null;
            }
        }
        #endregion

        #region Common
        /// <summary>
        /// The one symbol whose order book is subscribed; a new symbol replaces it.
        /// </summary>
        string stockSymbol = string.Empty;

        public string Name { get { return "SmartCOM"; } }
        public bool IsConnected { get; private set; }
        public string Status { get; private set; }

        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static readonly SmartCom Instance = new SmartCom();

        ServiceController svc;
        StServerClass server;

        /// <summary>
        /// changeLock serializes Connect and Disconnect; isWorking is true from starting the
        /// checker thread until Disconnect stops it.
        /// </summary>
        object changeLock;
        bool isWorking;

        SmartComConnection connection;

        /// <summary>
        /// KillerProc holds checkerLock while it stops the service and kills processes.
        /// </summary>
        object checkerLock;
        Thread checkerThread;
        bool tryingConnect;

        SmartCom()
        {
            svc = new ServiceController(svcName);
            changeLock = new object();
            checkerLock = new object();
            Status = "Готовность к подключению";

            // When cfg.u.KillSmartCom is set, any running service and processes are stopped as the
            // singleton is created.
            if (cfg.u.KillSmartCom) KillerProc();
        }

        /// <summary>
        /// Null-safe call of a status handler, since any of the role events may have no
        /// subscribers.
        /// </summary>
        void SetStatus(StatusUpdateHandler handler, string text)
        {
            if (handler != null) handler(text);
        }

        /// <summary>
        /// SmartComConnection is a struct, so Equals compares its fields. On any change the current
        /// session is dropped and the new settings are stored. Because Disconnect clears the role
        /// flags, the next Subscribe or Activate connects again.
        /// </summary>
        public void Setup()
        {
            if (!connection.Equals(cfg.u.ScConnection))
            {
                Disconnect();
                connection = cfg.u.ScConnection;
            }
        }

        public void Dispose()
        {
            Disconnect();
            if (cfg.u.KillSmartCom) StopService();
        }

        /// <summary>
        /// isWorking makes repeated calls start only one checker thread.
        /// </summary>
        void Connect()
        {
            lock (changeLock)
            {
                if (!isWorking)
                {
                    isWorking = true;
                    tryingConnect = false;
                    checkerThread = new Thread(CheckerProc);
                    checkerThread.Name = "SmartCOM StateChecker";
                    checkerThread.Start();
                }
            }
        }

        void Disconnect()
        {
            lock (changeLock)
            {
                if (isWorking)
                {
                    try
                    {
                        // Flags are cleared before interrupting so the checker sees that work has
                        // stopped; Abort is used only if the thread has not exited within
                        // waitForThread ms.
                        IsConnected = false;
                        isWorking = false;
                        checkerThread.Interrupt();
                        checkerThread.Join(waitForThread);
                        if (checkerThread.IsAlive) checkerThread.Abort();

                        // After the checker stops, the server link is closed and all three role
                        // flags are cleared, so each role must subscribe again.
                        if (server != null && server.IsConnected()) server.disconnect();
                        isStockWorking = false;
                        isTicksWorking = false;
                        isTraderWorking = false;
                    }
                    catch (Exception e)
                    {
                        Status = "Ошибка отключения SmartCOM от сервера: " + e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Completes subscriptions made while disconnected, and restores them after a reconnect, by
        /// replaying the listens of every flagged role.
        /// </summary>
        void Server_Connected()
        {
            IsConnected = true;
            Status = "SmartCOM подключен к серверу";
            if (isStockWorking) ConnectStock();
            if (isTicksWorking) ConnectTicks();
            if (isTraderWorking) ConnectTrader();
            tryingConnect = false;
        }

        /// <summary>
        /// reason is trimmed and appended only if something remains: "  timeout " gives ":
        /// timeout", while null or blank adds nothing. Role flags stay set, so a later
        /// Server_Connected restarts the streams.
        /// </summary>
        void Server_Disconnected(string reason)
        {
            IsConnected = false;
            Status = "SmartCOM отключен от сервера" +
                (reason != null && (reason = reason.Trim()).Length > 0 ?
                ": " + reason : "");

            if (isStockWorking) SetStatus(stockDisconnected, Status);
            if (isTicksWorking) SetStatus(ticksDisconnected, Status);
            if (isTraderWorking) SetStatus(traderDisconnected, Status);
            tryingConnect = false;
        }

        /// <summary>
        /// Runs KillerProc on its own thread and joins it without a timeout, so the caller blocks
        /// until the stop and kill are finished.
        /// </summary>
        public void StopService()
        {
            Thread killThread = new Thread(KillerProc);
            killThread.Name = "SmartCOM Service Killer";
            killThread.Start();
            killThread.Join();
        }

        /// <summary>
        /// Stops the service and polls its status, then kills any remaining processes named
        /// svcName. A stop error is held in s and shown only together with the first kill error; s
        /// is then cleared, so later kill errors show without it.
        /// </summary>
        void KillerProc()
        {
            string s = string.Empty;

            lock (checkerLock)
            {
                try
                {
                    // If the service cannot be stopped, the stop is skipped and only the process
                    // kill runs.
                    if (svc.CanStop)
                    {
                        svc.Stop();
                        for (int i = 0; i < svcStopTries; i++)
                        {
                            svc.Refresh();
                            if (svc.Status == ServiceControllerStatus.Stopped) break;
                            Thread.Sleep(svcStopSleep);
                        }
                    }
                }
                catch (Exception e)
                {
                    s = "Ошибка остановки сервиса SmartCom2:\n" + e.Message + "\n\n";
                }

                foreach (Process p in Process.GetProcessesByName(svcName))
                {
                    try
                    {
                        if (!p.HasExited) p.Kill();
                    }
                    catch (Exception e)
                    {
                        System.Windows.MessageBox.Show(s +
                            "Ошибка снятия процесса SmartCom2:\n" + e.Message,
                            "QScalp",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        s = string.Empty;
                    }
                }
            }
        }
        #endregion

        #region ITicksProvider
        StatusUpdateHandler ticksConnected;
        StatusUpdateHandler ticksDisconnected;
        StatusUpdateHandler ticksBroken;
        bool isTicksWorking;
        /// <summary>
        /// Symbols whose ticks are listened to; Subscribe replaces it with the caller's set.
        /// </summary>
        HashSet<string> tickSymbols = new HashSet<string>();

        event StatusUpdateHandler ITicksProvider.Connected
        {
            add { ticksConnected += value; }
            remove { ticksConnected -= value; }
        }
        event StatusUpdateHandler ITicksProvider.Disconnected
        {
            add { ticksDisconnected += value; }
            remove { ticksDisconnected -= value; }
        }
        event StatusUpdateHandler ITicksProvider.Broken
        {
            add { ticksBroken += value; }
            remove { ticksBroken -= value; }
        }

        TickHandler tickHandler;

        public event TickHandler TickHandler
        {
            add { tickHandler += value; }
            remove { tickHandler -= value; }
        }

        /// <summary>
        /// A different set first tears down the old listens via Unsubscribe; that may close the
        /// connection if no other role is active. The caller's HashSet is then stored by reference.
        /// </summary>
        void ITicksProvider.Subscribe(HashSet<string> symbols)
        {
            if (!tickSymbols.SetEquals(symbols))
            {
                ((ITicksProvider)this).Unsubscribe();
                tickSymbols = symbols;
            }

            // Unsubscribe has cleared isTicksWorking by now, so after a symbol change this block
            // always restarts the stream.
            if (!isTicksWorking)
            {
                isTicksWorking = true;

                if (IsConnected) ConnectTicks();
                else Connect();
            }
        }

        void ITicksProvider.Unsubscribe()
        {
            if (isTicksWorking)
            {
                CancelTicks();
                SetStatus(ticksDisconnected, strDisconnected);
                isTicksWorking = false;
                // The last active role closes the shared connection.
                if (!isStockWorking && !isTraderWorking) Disconnect();
            }
        }

        /// <summary>
        /// Each symbol is cancelled on its own; a failure is reported through Broken and the loop
        /// goes on.
        /// </summary>
        void CancelTicks()
        {
            foreach (string s in tickSymbols)
            {
                try
                {
                    server.CancelTicks(s);
                }
                catch (Exception e)
                {
                    SetStatus(ticksBroken, strDisconnectError + e.Message + " (" + s + ")");
                }
            }
        }

        /// <summary>
        /// Existing listens are cancelled first so a replay from Server_Connected does not listen
        /// twice. Connected is raised before the listens, and each symbol's failure goes to Broken.
        /// </summary>
        void ConnectTicks()
        {
            CancelTicks();
            SetStatus(ticksConnected, strConnected);

            foreach (string s in tickSymbols)
            {
                try
                {
                    server.ListenTicks(s);
                }
                catch (Exception e)
                {
                    SetStatus(ticksBroken, strConnectError + e.Message + " (" + s + ")");
                }
            }
        }

        void Server_AddTick(
            string symbol,
            DateTime datetime,
            double price,
            double volume,
            string tradeno,
            StOrder_Action action)
        {
            Tick t = new Tick();
            t.DateTime = datetime;
            t.RawPrice = price;
            // Volume is truncated to int by the cast.
            t.Volume = (int)volume;

            // Buy and Cover map to Buy, and Sell and Short map to Sell; any other action leaves Op
            // at its default.
            switch (action)
            {
                case StOrder_Action.StOrder_Action_Buy:
                case StOrder_Action.StOrder_Action_Cover:
                    t.Op = TradeOp.Buy;
                    break;
                case StOrder_Action.StOrder_Action_Sell:
                case StOrder_Action.StOrder_Action_Short:
                    t.Op = TradeOp.Sell;
                    break;
            }

            // Ticks are keyed by the symbol with an empty second key part.
            if (tickHandler != null) tickHandler(Security.GetKey(symbol, string.Empty), t);
        }
        #endregion

        #region IStockProvider
        StatusUpdateHandler stockConnected;
        StatusUpdateHandler stockDisconnected;
        StatusUpdateHandler stockBroken;
        Spread spread;
        bool isStockWorking;

        event StatusUpdateHandler IStockProvider.Connected
        {
            add { stockConnected += value; }
            remove { stockConnected -= value; }
        }
        event StatusUpdateHandler IStockProvider.Disconnected
        {
            add { stockDisconnected += value; }
            remove { stockDisconnected -= value; }
        }
        event StatusUpdateHandler IStockProvider.Broken
        {
            add { stockBroken += value; }
            remove { stockBroken -= value; }
        }

        StockHandler stockHandler;

        public event StockHandler StockHandler
        {
            add { stockHandler += value; }
            remove { stockHandler -= value; }
        }

        /// <summary>
        /// Same pattern as the tick Subscribe: a changed symbol unsubscribes the old one first, and
        /// the cleared flag lets the stream restart.
        /// </summary>
        void IStockProvider.Subscribe(string symbol)
        {
            if (stockSymbol != symbol)
            {
                ((IStockProvider)this).Unsubscribe();
                stockSymbol = symbol;
            }
            if (!isStockWorking)
            {
                isStockWorking = true;

                if (IsConnected) ConnectStock();
                else Connect();
            }
        }

        void IStockProvider.Unsubscribe()
        {
            if (isStockWorking)
            {
                CancelStock();
                SetStatus(stockDisconnected, strDisconnected);
                isStockWorking = false;
                // Closes the shared connection when neither ticks nor trading still need it.
                if (!isTicksWorking && !isTraderWorking) Disconnect();
            }
        }

        void CancelStock()
        {
            try
            {
                server.CancelBidAsks(stockSymbol);
            }
            catch (Exception e)
            {
                SetStatus(stockBroken, strDisconnectError + e.Message);
            }
        }

        /// <summary>
        /// Unlike ConnectTicks, Connected is raised only after ListenBidAsks succeeds, and a
        /// failure goes to Disconnected rather than Broken.
        /// </summary>
        void ConnectStock()
        {
            CancelStock();
            try
            {
                server.ListenBidAsks(stockSymbol);
                SetStatus(stockConnected, strConnected);
            }
            catch (Exception e)
            {
                SetStatus(stockDisconnected, strConnectError + e.Message);
            }
        }

        /// <summary>
        /// Holds 2*nrows levels: asks fill the first half with the best ask at index nrows-1, and
        /// bids fill the second half with the best bid at index nrows. With nrows 3, row 0 goes to
        /// indexes 2 and 3, row 1 to 1 and 4, and row 2 to 0 and 5.
        /// </summary>
        Quote[] quotes = new Quote[0];

        void Server_UpdateBidAsk(
            string symbol,
            int row,
            int nrows,
            double bid,
            double bidsize,
            double ask,
            double asksize)
        {
            int p = Price.GetInt(ask);
            int b = Price.GetInt(bid);
            // Applied to every row, not only the best level, before the value goes into spread or
            // quotes.
            if (p == 0) p = Int32.MaxValue;

            // Row 0 starts a new snapshot: it sizes the array and builds the spread from the best
            // ask and bid. With nrows 0 only Broken is raised.
            if (row == 0)
                if (nrows > 0)
                {
                    quotes = new Quote[nrows * 2];
                    spread = new Spread(p, b);

                    quotes[nrows - 1] = new Quote(p, (int)asksize, QuoteType.BestAsk);
                    quotes[nrows] = new Quote(b, (int)bidsize, QuoteType.BestBid);
                }
                else
                    SetStatus(stockBroken,
                        "Пустой набор данных");
            else
                if (quotes.Length == nrows * 2)
                {
                    quotes[nrows - row - 1] = new Quote(p, (int)asksize, QuoteType.Ask);
                    quotes[nrows + row] = new Quote(b, (int)bidsize, QuoteType.Bid);
                }
                else
                    SetStatus(stockBroken,
                        "Ошибка размерности набора данных");

            // The handler gets the whole array on the last row, even if some rows were skipped.
            if (row == nrows - 1 && stockHandler != null) stockHandler(quotes, spread);
        }
        #endregion

        #region ITrader
        StatusUpdateHandler traderConnected;
        StatusUpdateHandler traderDisconnected;
        StatusUpdateHandler traderBroken;
        string traderPortfolio = string.Empty;
        string traderSecCode = string.Empty;
        /// <summary>
        /// Maps an order number to its order id; filled the first time an order reaches Open and
        /// read by Server_AddTrade to link trades to orders.
        /// </summary>
        Dictionary<string, long> oNumbers = new Dictionary<string, long>();

        event StatusUpdateHandler ITrader.Connected
        {
            add { traderConnected += value; }
            remove { traderConnected -= value; }
        }
        event StatusUpdateHandler ITrader.Disconnected
        {
            add { traderDisconnected += value; }
            remove { traderDisconnected -= value; }
        }
        event StatusUpdateHandler ITrader.Broken
        {
            add { traderBroken += value; }
            remove { traderBroken -= value; }
        }

        /// <summary>
        /// transId counts orders sent and stays 0 until the first one, so order updates and own
        /// trades are ignored until then. Only trades numbered above lastTradeNo pass, which drops
        /// repeated trades.
        /// </summary>
        static int transId = 0;
        static long lastTradeNo = 0;
        bool isTraderWorking;
        TraderReplyHandler traderReplyHandler;
        OrderUpdateHandler orderUpdateHandler;
        OwnTradeHandler ownTradeHandler;

        public event TraderReplyHandler TraderReplyHandler
        {
            add { traderReplyHandler += value; }
            remove { traderReplyHandler -= value; }
        }

        public event OrderUpdateHandler OrderUpdateHandler
        {
            add { orderUpdateHandler += value; }
            remove { orderUpdateHandler -= value; }
        }

        public event OwnTradeHandler OwnTradeHandler
        {
            add { ownTradeHandler += value; }
            remove { ownTradeHandler -= value; }
        }

        /// <summary>
        /// Returns true when the security or cfg.u.Account differs from the current one and the
        /// trader was reset. It returns false when both are unchanged. In both cases the trader is
        /// started if it was not working.
        /// </summary>
        bool ITrader.Activate(string secCode, string classCode)
        {
            bool b;
            if (traderSecCode != secCode || traderPortfolio != cfg.u.Account)
            {
                ((ITrader)this).Deactivate();
                traderSecCode = secCode;
                traderPortfolio = cfg.u.Account;
                b = true;
            }
            else b = false;

            if (!isTraderWorking)
            {
                isTraderWorking = true;

                if (IsConnected) ConnectTrader();
                else Connect();
            }
            return b;
        }

        void ITrader.Deactivate()
        {
            if (isTraderWorking)
            {
                CancelPortfolio();
                SetStatus(traderDisconnected, strDisconnected);
                isTraderWorking = false;
                if (!isStockWorking && !isTicksWorking) Disconnect();
            }
        }

        void CancelPortfolio()
        {
            try
            {
                server.CancelPortfolio(traderPortfolio);
            }
            catch (Exception e)
            {
                SetStatus(traderBroken, strDisconnectError + e.Message);
            }
        }

        void ConnectTrader()
        {
            CancelPortfolio();
            try
            {
                server.ListenPortfolio(traderPortfolio);
                SetStatus(traderConnected, strConnected);
            }
            catch (Exception e)
            {
                SetStatus(traderDisconnected, strConnectError + e.Message);
            }
        }

        /// <summary>
        /// A number that fails to parse becomes 0.
        /// </summary>
        long LongId(string strId)
        {
            long id;
            if (Int64.TryParse(strId, out id))
                return id;
            else
                return 0;
        }

        void Server_OrderFailed(int cookie, string orderid, string reason)
        {
            if (traderReplyHandler != null) traderReplyHandler(cookie, LongId(orderid), reason);
        }

        void Server_OrderCancelFailed(string orderid)
        {
            // A failed cancel has no cookie, so -1 is passed.
            if (traderReplyHandler != null) traderReplyHandler(-1, LongId(orderid), "Ошибка снятия заявки.");
        }

        void Server_UpdateOrder(
            string portfolio,
            string symbol,
            StOrder_State state,
            StOrder_Action action,
            StOrder_Type type,
            StOrder_Validity validity,
            double price,
            double amount,
            double stop,
            double balance,
            DateTime datetime,
            string orderid,
            string orderno,
            int status_mask,
            int cookie)
        {
            // Only orders for the current portfolio and security are handled, and only after at
            // least one order has been sent.
            if (transId > 0 &&
                portfolio == traderPortfolio &&
                symbol == traderSecCode)
            {
                long oid = LongId(orderid);
                int bal;
                // For sells both values turn negative. With amount 10 and balance 4, a sell gives
                // bal -6 and balance -4, while a buy gives bal 6 and balance 4.
                if (action == StOrder_Action.StOrder_Action_Sell ||
                    action == StOrder_Action.StOrder_Action_Short)
                {
                    bal = (int)(balance - amount);
                    balance = -balance;
                }
                else
                    bal = (int)(amount - balance);

                // Rejects and cancels report 0 remaining and a rejection reply. Submitted and
                // Partial report the signed balance, and Pending is ignored. Open replies null
                // once per orderno and records its id. Any other state reports 0 remaining.
                switch (state)
                {
                    case StOrder_State.StOrder_State_ContragentReject:
                    case StOrder_State.StOrder_State_ContragentCancel:
                    case StOrder_State.StOrder_State_SystemReject:
                    case StOrder_State.StOrder_State_SystemCancel:
                        if (bal != 0 && orderUpdateHandler != null) orderUpdateHandler(oid, 0, bal);
                        if (traderReplyHandler != null)
                            traderReplyHandler(cookie, oid, "Заявка отклонена в торговой системе");
                        break;
                    case StOrder_State.StOrder_State_Submited:
                    case StOrder_State.StOrder_State_Partial:
                        if (orderUpdateHandler != null) orderUpdateHandler(oid, (int)balance, bal);
                        break;
                    case StOrder_State.StOrder_State_Pending:
                        break;
                    case StOrder_State.StOrder_State_Open:
                        // The ContainsKey check keeps Add from throwing when Open is reported
                        // again for the same order.
                        if (!oNumbers.ContainsKey(orderno))
                        {
                            if (traderReplyHandler != null) traderReplyHandler(cookie, oid, null);
                            oNumbers.Add(orderno, oid);
                        }
                        if (orderUpdateHandler != null) orderUpdateHandler(oid, (int)balance, bal);
                        break;
                    default:
                        if (orderUpdateHandler != null) orderUpdateHandler(oid, 0, bal);
                        break;
                }
            }
        }

        void Server_AddTrade(
            string portfolio,
            string symbol,
            string orderno,
            double price,
            double amount,
            DateTime datetime,
            string tradeno)
        {
            long tno = LongId(tradeno);
            // A trade number that fails to parse becomes 0 and can never exceed lastTradeNo, so
            // such trades are dropped.
            if (tno > lastTradeNo && portfolio == traderPortfolio && symbol == traderSecCode)
            {
                // Advanced even when transId is 0, so trades seen before the first order are
                // consumed without being reported.
                lastTradeNo = tno;
                if (transId > 0)
                {
                    long ordNo;
                    // A trade whose order number was never recorded is reported with order id 0.
                    if (!oNumbers.TryGetValue(orderno, out ordNo)) ordNo = 0;
                    if (ownTradeHandler != null)
                        ownTradeHandler(new OwnTrade(ordNo, datetime, Price.GetInt(price), (int)amount));
                }
            }
        }

        /// <summary>
        /// Places a GTC limit order with stop 0 and uses tid as the cookie that Server_OrderFailed
        /// and Server_UpdateOrder return. It returns null on success, or else an error text with
        /// tid 0. transId is incremented even when PlaceOrder then throws.
        /// </summary>
        string SendOrder(StOrder_Action action, int price, int quantity, out int tid)
        {
            if (IsConnected)
            {
                tid = ++transId;
                try
                {
                    server.PlaceOrder(
                        traderPortfolio,
                        traderSecCode,
                        action,
                        StOrder_Type.StOrder_Type_Limit,
                        StOrder_Validity.StOrder_Validity_Gtc,
                        Price.GetRaw(price),
                        quantity,
                        0,
                        tid);
                    return null;
                }
                catch (Exception e)
                {
                    tid = 0;
                    return e.Message;
                }
            }
            else
            {
                tid = 0;
                return Status;
            }
        }

        string ITrader.SendBuyOrder(int price, int quantity, out int tid)
        {
            return SendOrder(StOrder_Action.StOrder_Action_Buy, price, quantity, out tid);
        }

        string ITrader.SendSellOrder(int price, int quantity, out int tid)
        {
            return SendOrder(StOrder_Action.StOrder_Action_Sell, price, quantity, out tid);
        }

        string ITrader.KillOrder(long oid)
        {
            if (IsConnected)
            {
                try
                {
                    // The order id is passed as its decimal string; null means the request was
                    // sent without error.
                    server.CancelOrder(traderPortfolio, traderSecCode, oid.ToString());
                    return null;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            else
            {
                return Status;
            }
        }
        #endregion

        #region GetPortfolioList
        Action<string[]> portfolioListCallback;

        /// <summary>
        /// The callback is stored before the request, and the list arrives through
        /// Server_AddPortfolio. The return value is null on success or the error message.
        /// </summary>
        public string GetPortfolioList(Action<string[]> callback)
        {
            portfolioListCallback = callback;

            try
            {
                server.GetPrortfolioList();
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        string[] portfolioList = new string[0];

        void Server_AddPortfolio(
            int row,
            int nrows,
            string portfolioName,
            string portfolioExch,
            StPortfolioStatus portfolioStatus)
        {
            // Row 0 of a non-empty batch allocates the array. The bounds check skips rows beyond
            // it, and the last row delivers the list: with nrows 2, rows 0 and 1 fill it and row 1
            // calls back.
            if (row == 0 && nrows > 0) portfolioList = new string[nrows];
            if (row < portfolioList.Length) portfolioList[row] = portfolioName;
            if (row == nrows - 1 && portfolioListCallback != null)
                portfolioListCallback(portfolioList);
        }
        #endregion
    }
}
