/*
 * Sets the contracts between the terminal and its market connectors: callback delegates, one
 * provider interface each for the security list, ticks, the order book and trading, and the value
 * types their callbacks carry. Streaming providers report their state through Connected,
 * Disconnected and Broken with a text, and send data through a handler event of their own.
 * Security.GetKey maps a pair of codes to a process-wide integer. Price converts server prices to
 * whole numbers by cfg.u.PriceRatio, so the settings must be loaded before Price is used.
 */
using System;
using System.Collections.Generic;

namespace QScalp.Market
{
    public delegate void StatusUpdateHandler(string text);
    /// <summary>
    /// skey is the Security.GetKey number of the tick's security; Program looks its symbol up among
    /// keys made with an empty class code.
    /// </summary>
    public delegate void TickHandler(int skey, Tick tick);
    public delegate void StockHandler(Quote[] quotes, Spread spread);
    public delegate void TraderReplyHandler(int tid, long oid, string error);
    /// <summary>
    /// The tests expect a resting buy of 10 to report active 10, then active 0 and filled 10 once
    /// filled, and a resting sell of 4 to report active -4.
    /// </summary>
    public delegate void OrderUpdateHandler(long oid, int active, int filled);
    public delegate void OwnTradeHandler(OwnTrade trade);

    public interface IConnector
    {
        string Name { get; }
        void Setup();
    }

    public interface ISecListProvider
    {
        void GetSecList(Action<SecList> callback);
    }

    public interface ITicksProvider
    {
        event StatusUpdateHandler Connected;
        event StatusUpdateHandler Disconnected;
        event StatusUpdateHandler Broken;
        event TickHandler TickHandler;
        void Subscribe(HashSet<string> symbols);
        void Unsubscribe();
    }

    public interface IStockProvider
    {
        event StatusUpdateHandler Connected;
        event StatusUpdateHandler Disconnected;
        event StatusUpdateHandler Broken;
        event StockHandler StockHandler;
        void Subscribe(string symbol);
        void Unsubscribe();
    }

    public interface ITrader
    {
        event StatusUpdateHandler Connected;
        event StatusUpdateHandler Disconnected;
        event StatusUpdateHandler Broken;
        event TraderReplyHandler TraderReplyHandler;
        event OrderUpdateHandler OrderUpdateHandler;
        event OwnTradeHandler OwnTradeHandler;
        bool Activate(string secCode, string classCode);
        void Deactivate();
        string SendBuyOrder(int price, int quantity, out int tid);
        string SendSellOrder(int price, int quantity, out int tid);
        /// <summary>
        /// A null return only means the request went out: the tests expect a failed kill to arrive
        /// later as a reply with tid -1 and the error.
        /// </summary>
        string KillOrder(long oid);
    }

    /// <summary>
    /// Side of a trade; the default value 0 is neither side.
    /// </summary>
    public enum TradeOp { Buy = 1, Sell }

    /// <summary>
    /// The tests expect a book's quotes from the highest price down: asks, best ask, best bid, then
    /// bids.
    /// </summary>
    public enum QuoteType { Ask, Bid, BestAsk, BestBid }

    public struct Tick
    {
        public DateTime DateTime;
        public double RawPrice;
        public int Volume;
        public TradeOp Op;
    }

    public struct Quote
    {
        public int Price;
        public int Volume;
        public QuoteType Type;

        public Quote(int price, int volume, QuoteType type)
        {
            Price = price;
            Volume = volume;
            Type = type;
        }
    }

    public struct Spread
    {
        public int Ask;
        public int Bid;

        public Spread(int ask, int bid)
        {
            Ask = ask;
            Bid = bid;
        }
    }

    public struct OwnTrade
    {
        public long OrderId;
        public DateTime DateTime;
        public int Price;
        public int Quantity;

        public OwnTrade(long oid, DateTime dateTime, int price, int quantity)
        {
            OrderId = oid;
            DateTime = dateTime;
            Price = price;
            Quantity = quantity;
        }
    }

    public sealed class Security
    {
        static Dictionary<Tuple<string, string>, int> keys = new Dictionary<Tuple<string, string>, int>();

        public readonly string Name, SecCode, Type, ClassCode;
        public readonly double Step;

        public Security(string name, string secCode, string type, string classCode, double step)
        {
            Name = name;
            SecCode = secCode;
            Type = type;
            ClassCode = classCode;
            Step = step;
        }

        /// <summary>
        /// One key a pair of codes, handed out in the order of the first calls; the same pair
        /// always gets the same key.
        /// </summary>
        public static int GetKey(string secCode, string classCode)
        {
            // Tuples compare by value: if ("SBER", "") comes first it gets 1, ("GAZP", "") then
            // gets 2, and SBER asked again gets 1; another class code makes a new key.
            var id = Tuple.Create(secCode, classCode);
            int key;
            // Lookup and insert share one lock, so two threads cannot give one pair two keys; keys
            // start at 1, so 0 is never a key.
            lock (keys)
                if (!keys.TryGetValue(id, out key))
                    keys.Add(id, key = keys.Count + 1);
            return key;
        }
    }

    /// <summary>
    /// Securities as the server lists them, or only an Error when the list could not be had.
    /// </summary>
    public sealed class SecList : List<Security>
    {
        public string Error;

        public void Add(string name, string secCode, string type, string classCode, double step)
        {
            Add(new Security(name, secCode, type, classCode, step));
        }
    }

    /// <summary>
    /// The terminal's whole-number price is the server's price times the user's PriceRatio,
    /// e.g. 123.45 with a ratio of 100 is 12345.
    /// </summary>
    public static class Price
    {
        public static int GetInt(double raw)
        {
            // Rounding before the cast keeps a product like 25011.9999 from truncating to 25011;
            // Math.Round sends halves to the even number.
            return (int)Math.Round(raw * cfg.u.PriceRatio);
        }

        public static double GetRaw(int price)
        {
            return price / cfg.u.PriceRatio;
        }
    }
}
