/*
 * Main loads the settings and only then calls Start, which takes the one SmartCom object as stock,
 * ticks and trader provider. Start prints every event under its source's name and calls Setup. It
 * then splits input lines into words and passes them to Run until input ends or a line reads quit,
 * and disposes the object after that. Run picks the action by the first word and prints any error
 * text it gets back. An exception from a short or malformed command is printed in the loop, which
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using QScalp.Market;

namespace QScalp.SmartComConnector
{
    /// <summary>
    /// Console start of the connector: loads the settings file named by the first argument,
    /// prints what the server sends and reads commands from standard input, one a line.
    /// </summary>
    static class Program
    {
        static SmartCom sc;
        /// <summary>
        /// Filled by the ticks command before it subscribes, so the tick printer can turn a key
        /// back into the typed symbol; a key not in it would make the printer throw.
        /// </summary>
        static Dictionary<int, string> tickSymbols = new Dictionary<int, string>();

        static StatusUpdateHandler PrintStatus(string from)
        {
            return text => Console.WriteLine("[" + from + "] " + text);
        }

        static void Main(string[] args)
        {
            cfg.Load(args[0]);
            Start();
        }

        /// <summary>
        /// Touches SmartCom.Instance only once the settings are loaded: the runtime may build the
        /// instance as soon as it compiles a method that names it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start()
        {
            // The same object under three interfaces; each variable hooks that interface's events,
            // and PrintStatus tags them with the matching source.
            sc = SmartCom.Instance;
            IStockProvider stock = sc;
            ITicksProvider ticks = sc;
            ITrader trader = sc;

            stock.Connected += PrintStatus("stock");
            stock.Disconnected += PrintStatus("stock");
            stock.Broken += PrintStatus("stock");
            ticks.Connected += PrintStatus("ticks");
            ticks.Disconnected += PrintStatus("ticks");
            ticks.Broken += PrintStatus("ticks");
            trader.Connected += PrintStatus("trader");
            trader.Disconnected += PrintStatus("trader");
            trader.Broken += PrintStatus("trader");

            stock.StockHandler += (quotes, spread) =>
            {
                StringBuilder s = new StringBuilder("[stock] spread " + spread.Ask + " / " + spread.Bid);
                foreach (Quote q in quotes)
                    s.AppendFormat("\n  {0,-8}{1,12}{2,8}", q.Type, q.Price, q.Volume);
                Console.WriteLine(s);
            };
            ticks.TickHandler += (skey, tick) =>
                Console.WriteLine("[ticks] {0} {1:HH:mm:ss} {2} x {3} {4}",
                    tickSymbols[skey], tick.DateTime, tick.RawPrice, tick.Volume, tick.Op);
            trader.TraderReplyHandler += (tid, oid, error) =>
                Console.WriteLine("[trader] reply tid {0}, order {1}: {2}", tid, oid, error ?? "OK");
            trader.OrderUpdateHandler += (oid, active, filled) =>
                Console.WriteLine("[trader] order {0}: active {1}, filled {2}", oid, active, filled);
            trader.OwnTradeHandler += t =>
                Console.WriteLine("[trader] own trade, order {0}: {1} x {2} {3:HH:mm:ss}",
                    t.OrderId, t.Price, t.Quantity, t.DateTime);

            // Setup follows the hooks, so no event it raises finds a handler missing.
            sc.Setup();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A null separator splits on any whitespace and empty entries are dropped, so a
                // blank line gives no words and is skipped.
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (w.Length > 0) Run(w, stock, ticks, trader);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            sc.Dispose();
        }

        static void Run(string[] w, IStockProvider stock, ITicksProvider ticks, ITrader trader)
        {
            int tid;
            string error = null;

            switch (w[0])
            {
                case "status":
                    Console.WriteLine(sc.Status + "; IsConnected = " + sc.IsConnected);
                    break;
                case "list":
                    ((ISecListProvider)sc).GetSecList(l =>
                    {
                        if (l.Error != null) Console.WriteLine(l.Error);
                        else foreach (Security s in l)
                            Console.WriteLine("{0,-16}{1,-14}{2,-20}{3}", s.Name, s.SecCode, s.Type, s.Step);
                    });
                    break;
                case "stock":
                    if (w[1] == "off") stock.Unsubscribe();
                    else stock.Subscribe(w[1]);
                    break;
                case "ticks":
                    if (w[1] == "off") ticks.Unsubscribe();
                    else
                    {
                        // Keys use an empty class code, as the tests expect for incoming ticks; a
                        // repeated symbol overwrites its own entry, and the set subscribes it
                        // once.
                        foreach (string s in w.Skip(1)) tickSymbols[Security.GetKey(s, string.Empty)] = s;
                        ticks.Subscribe(new HashSet<string>(w.Skip(1)));
                    }
                    break;
                case "buy":
                case "sell":
                    // Orders always go for the settings' SecCode, whatever stock or ticks were
                    // asked for; activation is requested again before each order.
                    trader.Activate(cfg.u.SecCode, string.Empty);
                    // The invariant culture makes '.' the decimal point on any system, and the
                    // price is then scaled: "123.45" with a PriceRatio of 100 becomes 12345.
                    int price = Price.GetInt(double.Parse(w[1], CultureInfo.InvariantCulture));
                    error = w[0] == "buy" ?
                        trader.SendBuyOrder(price, int.Parse(w[2]), out tid) :
                        trader.SendSellOrder(price, int.Parse(w[2]), out tid);
                    if (error == null) Console.WriteLine("tid " + tid);
                    break;
                case "kill":
                    error = trader.KillOrder(long.Parse(w[1]));
                    break;
                case "trader":
                    // Only off does anything; the trader is activated by buy and sell.
                    if (w[1] == "off") trader.Deactivate();
                    break;
                case "accounts":
                    error = sc.GetPortfolioList(names =>
                        Console.WriteLine("[accounts] " + string.Join(", ", names)));
                    break;
                case "stopsvc":
                    sc.StopService();
                    break;
                default:
                    error = "Неизвестная команда: " + w[0];
                    break;
            }
            if (error != null) Console.WriteLine(error);
        }
    }
}
