/*
 * The static constructor loads the settings once, hooks every event of the shared SmartCom
 * instance into a static log and calls Setup. Each test's constructor reloads the settings, points
 * STSERVER_DATA at the market file and clears the log. Dispose unsubscribes both streams and
 * deactivates the trader, so the next test starts from no connection. A test drives a provider and
 * then pulls what came back with Next, which finds items by type and predicate and waits on the
 * pulses Add sends as events arrive. Because instance and log are static, each test relies on the
 * ones before it leaving nothing subscribed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using QScalp.Market;
using QScalp.SmartComConnector;
using Xunit;

namespace QScalp.Tests
{
    /// <summary>
    /// Each provider of SmartCom.Instance against the stand-in server, with the shipped settings loaded
    /// as the start loads them. Everything that arrives goes into one log that the tests wait on.
    /// </summary>
    public class SmartComTests : IDisposable
    {
        const string connected = "Соединение установлено";
        static readonly string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StServer.txt");
        static readonly string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
        /// <summary>
        /// Written by event handlers and read by Next on the test thread, so every access holds its
        /// lock.
        /// </summary>
        static readonly List<object> log = new List<object>();

        static SmartComTests()
        {
            cfg.Load(settings);
            Hook();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Hook()
        {
            SmartCom sc = SmartCom.Instance;
            IStockProvider stock = sc;
            ITicksProvider ticks = sc;
            ITrader trader = sc;
            stock.Connected += s => Add("stock: " + s);
            stock.Disconnected += s => Add("stock: " + s);
            stock.Broken += s => Add("stock: " + s);
            ticks.Connected += s => Add("ticks: " + s);
            ticks.Broken += s => Add("ticks: " + s);
            trader.Connected += s => Add("trader: " + s);
            trader.Disconnected += s => Add("trader: " + s);
            // Data go in as tuples or plain values whose types tell them apart for Next: book
            // (Quote[], Spread), tick (int, Tick), reply (int, long, string), order update (long,
            // int, int).
            stock.StockHandler += (q, s) => Add((q, s));
            ticks.TickHandler += (k, t) => Add((k, t));
            trader.TraderReplyHandler += (tid, oid, e) => Add((tid, oid, e));
            trader.OrderUpdateHandler += (oid, a, f) => Add((oid, a, f));
            trader.OwnTradeHandler += t => Add(t);
            sc.Setup();
        }

        static void Add(object o)
        {
            lock (log)
            {
                log.Add(o);
                Monitor.PulseAll(log);
            }
        }

        /// <summary>
        /// Takes the first logged item of type T that matches, waiting for it up to 5 s.
        /// </summary>
        static T Next<T>(Func<T, bool> match = null)
        {
            lock (log)
                while (true)
                {
                    // The first match is taken, not the first item, so earlier unmatched items
                    // stay for later calls.
                    int i = log.FindIndex(o => o is T && (match == null || match((T)o)));
                    if (i >= 0)
                    {
                        T t = (T)log[i];
                        log.RemoveAt(i);
                        return t;
                    }
                    // Wait gives up the lock while waiting and returns false after 5 s with no
                    // pulse; every new item restarts the wait.
                    if (!Monitor.Wait(log, 5000)) throw new TimeoutException(typeof(T).Name);
                }
        }

        static SmartCom sc { get { return SmartCom.Instance; } }
        IStockProvider stock { get { return sc; } }
        ITicksProvider ticks { get { return sc; } }
        ITrader trader { get { return sc; } }

        public SmartComTests()
        {
            // Reloading undoes changes a test makes to cfg.u, such as the account set in
            // RefusedOrderAndFailedKillComeBackAsReplies.
            cfg.Load(settings);
            Environment.SetEnvironmentVariable("STSERVER_DATA", data);
            lock (log) log.Clear();
        }

        public void Dispose()
        {
            // The last unsubscribe drops the connection, as the first test checks, so the next
            // test sees a fresh connect.
            stock.Unsubscribe();
            ticks.Unsubscribe();
            trader.Deactivate();
        }

        [Fact]
        public void StreamConnectsAndLastUnsubscribeDisconnects()
        {
            stock.Subscribe("GAZP");
            Next<string>(s => s == "stock: " + connected);
            Assert.True(sc.IsConnected);
            Assert.Equal("SmartCOM подключен к серверу", sc.Status);

            ticks.Subscribe(new HashSet<string> { "SBER" });
            stock.Unsubscribe();
            Assert.True(sc.IsConnected);
            ticks.Unsubscribe();
            Assert.False(sc.IsConnected);
        }

        [Fact]
        public void RefusedConnectIsReportedAndRetried()
        {
            Environment.SetEnvironmentVariable("STSERVER_DATA", data + ".missing");
            stock.Subscribe("GAZP");
            // With the file missing, the connect is refused and reported on the stock source; the
            // checker's next attempt, made each second, must succeed once the variable is set
            // right again.
            Next<string>(s => s.StartsWith("stock: SmartCOM отключен от сервера: no market file"));
            Assert.False(sc.IsConnected);

            Environment.SetEnvironmentVariable("STSERVER_DATA", data);
            Next<string>(s => s == "stock: " + connected);
            Assert.True(sc.IsConnected);
        }

        [Fact]
        public void SecListKeepsFilteredTypesWithGroupAndStep()
        {
            SecList list = null;
            ((ISecListProvider)sc).GetSecList(l => list = l);
            Assert.Equal("SmartCOM не подключен к серверу", list.Error);

            stock.Subscribe("GAZP");
            Next<string>(s => s == "stock: " + connected);
            ((ISecListProvider)sc).GetSecList(Add);
            list = Next<SecList>();
            Assert.Null(list.Error);
            Assert.Equal(new[] { "GAZP", "SBER", "LKOH", "RIZ6", "MICEXINDEXCF" }, list.Select(s => s.SecCode));
            Security lkoh = list.Single(s => s.SecCode == "LKOH");
            Assert.Equal("А2-Акции", lkoh.Type);
            Assert.Equal(0.1, lkoh.Step, 10);
            Security riz6 = list.Single(s => s.SecCode == "RIZ6");
            Assert.Equal("Фьючерсы", riz6.Type);
            Assert.Equal(10, riz6.Step);
        }

        [Fact]
        public void BookOfTheAskedSecurityArrivesAsksThenBids()
        {
            stock.Subscribe("SBER");
            (Quote[] quotes, Spread spread) book = Next<(Quote[], Spread)>();
            // Asks then bids, highest price first; the spread is the best ask 25012 and the best
            // bid 25010.
            Assert.Equal(new[] { 25015, 25013, 25012, 25010, 25009, 25008 }, book.quotes.Select(q => q.Price));
            Assert.Equal(new[] { 90, 70, 40, 100, 200, 300 }, book.quotes.Select(q => q.Volume));
            Assert.Equal(new List<QuoteType> { QuoteType.Ask, QuoteType.Ask, QuoteType.BestAsk, QuoteType.BestBid, QuoteType.Bid, QuoteType.Bid },
                book.quotes.Select(q => q.Type));
            Assert.Equal(new Spread(25012, 25010), book.spread);

            stock.Subscribe("RIZ6");
            book = Next<(Quote[], Spread)>();
            Assert.Equal(new Spread(Int32.MaxValue, 9800000), book.spread);
        }

        [Fact]
        public void TicksOfSeveralSecuritiesArriveUnderTheirKeys()
        {
            ticks.Subscribe(new HashSet<string> { "SBER", "XXX", "GAZP" });
            Next<string>(s => s == "ticks: Ошибка подключения: unknown sec XXX (XXX)");

            // The set's enumeration order is unspecified, so the ticks are sorted by time before
            // checking; the element names in the tuple type do not affect the type test in Next.
            var got = Enumerable.Range(0, 4).Select(i => Next<(int key, Tick tick)>()).OrderBy(t => t.tick.DateTime).ToList();
            int sber = Security.GetKey("SBER", string.Empty), gazp = Security.GetKey("GAZP", string.Empty);
            Assert.NotEqual(sber, gazp);
            Assert.Equal(new[] { sber, sber, gazp, gazp }, got.Select(t => t.key));
            Assert.Equal(new List<TradeOp> { TradeOp.Buy, TradeOp.Sell, TradeOp.Buy, TradeOp.Sell }, got.Select(t => t.tick.Op));
            Assert.Equal(new[] { 10, 3, 5, 8 }, got.Select(t => t.tick.Volume));
            Assert.Equal(250.12, got[0].tick.RawPrice);
        }

        [Fact]
        public void OrdersAreConfirmedFilledRestAndAreKilled()
        {
            trader.Activate("SBER", string.Empty);
            Next<string>(s => s == "trader: " + connected);

            int tid;
            // 25012 reaches the best ask, so the server fills at once: a reply with the same tid,
            // open with 10 active, an own trade of 10 at 25012, then 0 active and 10 filled.
            Assert.Null(trader.SendBuyOrder(25012, 10, out tid));
            (int tid, long oid, string error) reply = Next<(int, long, string)>();
            Assert.Equal((tid, (string)null), (reply.tid, reply.error));
            Assert.Equal((reply.oid, 10, 0), Next<(long, int, int)>());
            OwnTrade own = Next<OwnTrade>();
            Assert.Equal((reply.oid, 25012, 10), (own.OrderId, own.Price, own.Quantity));
            Assert.Equal((reply.oid, 0, 10), Next<(long, int, int)>());

            // 25020 is above the best bid of 25010, so the sell rests with active -4 until the
            // kill cancels it to active 0.
            Assert.Null(trader.SendSellOrder(25020, 4, out tid));
            reply = Next<(int, long, string)>();
            Assert.Equal((reply.oid, -4, 0), Next<(long, int, int)>());
            Assert.Null(trader.KillOrder(reply.oid));
            Assert.Equal((reply.oid, 0, 0), Next<(long, int, int)>());
        }

        [Fact]
        public void RefusedOrderAndFailedKillComeBackAsReplies()
        {
            cfg.u.Account = "XX000";
            trader.Activate("SBER", string.Empty);
            Next<string>(s => s == "trader: Ошибка подключения: unknown account XX000");

            int tid;
            Assert.Null(trader.SendBuyOrder(25012, 10, out tid));
            Assert.Equal((tid, 0L, "unknown account XX000"), Next<(int, long, string)>());
            Assert.Null(trader.KillOrder(999));
            // The kill call itself returns null; its failure arrives later with tid -1 and
            // SmartCom's own message.
            Assert.Equal((-1, 999L, "Ошибка снятия заявки."), Next<(int, long, string)>());
        }

        [Fact]
        public void AccountListArrivesInOrder()
        {
            stock.Subscribe("GAZP");
            Next<string>(s => s == "stock: " + connected);
            // A null return means the request went out; the names come back through the callback
            // as one string[].
            Assert.Null(sc.GetPortfolioList(Add));
            Assert.Equal(new[] { "BP12345", "BP12345-RF" }, Next<string[]>());
        }
    }
}
