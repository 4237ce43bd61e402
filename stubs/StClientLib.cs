// Stand-in for StClientLib, the COM client library of the SmartCOM trading server, which is
// Windows-only and cannot be had here. It holds a small market, read at connect from the text file
// named by the environment variable STSERVER_DATA (see StServer.txt), and raises every event from
// one thread of its own, in the order of the calls that cause them, as the real server calls back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace StClientLib
{
    public enum StOrder_Action
    {
        StOrder_Action_Buy = 1,
        StOrder_Action_Sell,
        StOrder_Action_Short,
        StOrder_Action_Cover
    }

    public enum StOrder_State
    {
        StOrder_State_ContragentReject = 1,
        StOrder_State_ContragentCancel,
        StOrder_State_SystemReject,
        StOrder_State_SystemCancel,
        StOrder_State_Submited,
        StOrder_State_Partial,
        StOrder_State_Pending,
        StOrder_State_Open,
        StOrder_State_Filled,
        StOrder_State_Cancel
    }

    public enum StOrder_Type { StOrder_Type_Limit = 1 }

    public enum StOrder_Validity { StOrder_Validity_Gtc = 1 }

    public enum StPortfolioStatus { StPortfolioStatus_Broker = 1 }

    public class StServerClass
    {
        public event Action Connected;
        public event Action<string> Disconnected;
        public event Action<int, int, string, string, string, string, int, int, double, double,
            string, string, DateTime, double, double> AddSymbol;
        public event Action<string, int, int, double, double, double, double> UpdateBidAsk;
        public event Action<string, DateTime, double, double, string, StOrder_Action> AddTick;
        public event Action<int, string, string> OrderFailed;
        public event Action<string> OrderCancelFailed;
        public event Action<string, string, StOrder_State, StOrder_Action, StOrder_Type,
            StOrder_Validity, double, double, double, double, DateTime, string, string, int, int> UpdateOrder;
        public event Action<string, string, string, double, double, DateTime, string> AddTrade;
        public event Action<int, int, string, string, StPortfolioStatus> AddPortfolio;

        readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        // Open orders by account, security and order id: each entry raises its cancel.
        readonly Dictionary<string, Action> openOrders = new Dictionary<string, Action>();
        // The market file's records split into words, null while disconnected.
        List<string[]> market;
        int lastOrderNo, lastTradeNo;

        public StServerClass()
        {
            Thread t = new Thread(() => { foreach (Action a in events.GetConsumingEnumerable()) a(); });
            t.IsBackground = true;
            t.Name = "StServer events";
            t.Start();
        }

        void Raise(Action a)
        {
            events.Add(a);
        }

        static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The records of one kind ("sec", "book", "trade", "account"), of all or of one key (their
        /// second word).
        /// </summary>
        List<string[]> Records(string kind, string key = null)
        {
            if (market == null) throw new InvalidOperationException("not connected");
            return market.Where(w => w[0] == kind && (key == null || w[1] == key)).ToList();
        }

        void Held(string kind, string key)
        {
            if (Records(kind, key).Count == 0) throw new ArgumentException("unknown " + kind + " " + key);
        }

        /// <summary>
        /// Here ip, port, login and pswd are ignored and the market comes from a local file;
        /// SmartCOM instead connects to the server at that address and port with that login.
        /// </summary>
        public void connect(string ip, short port, string login, string pswd)
        {
            string path = Environment.GetEnvironmentVariable("STSERVER_DATA");
            if (File.Exists(path))
            {
                market = File.ReadAllLines(path)
                    .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(w => w.Length > 1).ToList();
                Raise(() => Connected?.Invoke());
            }
            else Raise(() => Disconnected?.Invoke("no market file: " + path));
        }

        public void disconnect()
        {
            market = null;
            Raise(() => Disconnected?.Invoke(string.Empty));
        }

        public bool IsConnected()
        {
            return market != null;
        }

        public void GetSymbols()
        {
            List<string[]> secs = Records("sec");
            for (int i = 0; i < secs.Count; i++)
            {
                int row = i;
                string[] w = secs[i];
                Raise(() => AddSymbol?.Invoke(row, secs.Count, w[1], w[2], w[2], w[3],
                    int.Parse(w[4]), 1, Num(w[5]), Num(w[5]), w[1], w[6], DateTime.MinValue, 0, 0));
            }
        }

        public void ListenBidAsks(string symbol)
        {
            Held("sec", symbol);
            List<string[]> rows = Records("book", symbol);
            for (int i = 0; i < rows.Count; i++)
            {
                int row = i;
                string[] w = rows[i];
                Raise(() => UpdateBidAsk?.Invoke(symbol, row, rows.Count,
                    Num(w[2]), Num(w[3]), Num(w[4]), Num(w[5])));
            }
        }

        public void ListenTicks(string symbol)
        {
            Held("sec", symbol);
            foreach (string[] w in Records("trade", symbol))
                Raise(() => AddTick?.Invoke(symbol,
                    DateTime.Parse(w[2], CultureInfo.InvariantCulture), Num(w[3]), Num(w[4]), w[5],
                    (StOrder_Action)Enum.Parse(typeof(StOrder_Action), "StOrder_Action_" + w[6])));
        }

        public void ListenPortfolio(string portfolio)
        {
            Held("account", portfolio);
        }

        // The market does not move: Listen* sends all there is at once, so the cancels have
        // nothing left to stop.
        public void CancelBidAsks(string symbol) { }

        public void CancelTicks(string symbol) { }

        public void CancelPortfolio(string portfolio) { }

        public void GetPrortfolioList()
        {
            List<string[]> accounts = Records("account");
            for (int i = 0; i < accounts.Count; i++)
            {
                int row = i;
                string[] w = accounts[i];
                Raise(() => AddPortfolio?.Invoke(row, accounts.Count, w[1], w[2],
                    StPortfolioStatus.StPortfolioStatus_Broker));
            }
        }

        /// <summary>
        /// An order whose price reaches the best opposite price of the book fills there at once
        /// and whole; any other rests open until it is cancelled.
        /// </summary>
        public void PlaceOrder(string portfolio, string symbol, StOrder_Action action, StOrder_Type type,
            StOrder_Validity validity, double price, double amount, double stop, int cookie)
        {
            if (Records("account", portfolio).Count == 0)
            {
                Raise(() => OrderFailed?.Invoke(cookie, string.Empty, "unknown account " + portfolio));
                return;
            }

            string id = (++lastOrderNo).ToString();
            Action<StOrder_State, double> update = (state, balance) => Raise(() => UpdateOrder?.Invoke(
                portfolio, symbol, state, action, type, validity, price, amount, stop, balance,
                DateTime.Now, id, id, 0, cookie));
            update(StOrder_State.StOrder_State_Open, amount);

            bool buy = action == StOrder_Action.StOrder_Action_Buy || action == StOrder_Action.StOrder_Action_Cover;
            // The first book record of the file is taken as the best price and the fill is decided
            // here; SmartCOM instead sends the order on to the exchange, whose trading decides
            // fills.
            string[] best = Records("book", symbol).FirstOrDefault();
            double fill = best == null ? 0 : Num(best[buy ? 4 : 2]);
            if (fill > 0 && (buy ? price >= fill : price <= fill))
            {
                string tradeNo = (++lastTradeNo).ToString();
                Raise(() => AddTrade?.Invoke(portfolio, symbol, id, fill, amount, DateTime.Now, tradeNo));
                update(StOrder_State.StOrder_State_Filled, 0);
            }
            else openOrders[portfolio + " " + symbol + " " + id] =
                () => update(StOrder_State.StOrder_State_Cancel, amount);
        }

        public void CancelOrder(string portfolio, string symbol, string orderid)
        {
            Action cancel;
            string key = portfolio + " " + symbol + " " + orderid;
            if (openOrders.TryGetValue(key, out cancel))
            {
                openOrders.Remove(key);
                cancel();
            }
            else Raise(() => OrderCancelFailed?.Invoke(orderid));
        }
    }
}
