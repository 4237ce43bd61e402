using System;
using System.Threading;
using StClientLib;

namespace QScalp.SmartComConnector
{
    internal sealed partial class SmartCom
    {
        /// <summary>
        /// Pause in ms between two checks of the connection.
        /// </summary>
        const int checkerSleep = 1000;

        /// <summary>
        /// Runs on checkerThread while isWorking: creates the server once and joins its events,
        /// then connects whenever there is no connection and no attempt waits for its answer,
        /// which also restores a dropped connection. checkerLock keeps attempts out of
        /// KillerProc; Disconnect ends the thread with Interrupt.
        /// </summary>
        void CheckerProc()
        {
            try
            {
                while (isWorking)
                {
                    lock (checkerLock)
                    {
                        if (!IsConnected && !tryingConnect)
                        {
                            try
                            {
                                if (server == null)
                                {
                                    server = new StServerClass();
                                    server.Connected += Server_Connected;
                                    server.Disconnected += Server_Disconnected;
                                    server.AddSymbol += Server_AddSymbol;
                                    server.UpdateBidAsk += Server_UpdateBidAsk;
                                    server.AddTick += Server_AddTick;
                                    server.OrderFailed += Server_OrderFailed;
                                    server.OrderCancelFailed += Server_OrderCancelFailed;
                                    server.UpdateOrder += Server_UpdateOrder;
                                    server.AddTrade += Server_AddTrade;
                                    server.AddPortfolio += Server_AddPortfolio;
                                }

                                tryingConnect = true;
                                server.connect(connection.IP, connection.Port,
                                    connection.Login, connection.Pswd);
                            }
                            catch (Exception e)
                            {
                                tryingConnect = false;
                                Status = strConnectError + e.Message;
                            }
                        }
                    }
                    Thread.Sleep(checkerSleep);
                }
            }
            catch (ThreadInterruptedException) { }
        }
    }
}
