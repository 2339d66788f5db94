/*
 * Keeps a shared registry of the hub's connected clients and the printers each one has registered,
 * and routes print requests to the client that owns a printer. Every entry lives in one static
 * list that all hub instances share, and every access to it takes a lock on that list. A client's
 * entry is added in OnConnected or OnReconnected and filled by RegisterDevices. GetDevices then
 * reports it, and Print, NotifyOfFilesToPrint and NotifyToPrintPDF use it to pick a target
 * connection. OnDisconnected removes it.
 */
using CylaLia.Gateway.Plugin.Interfaces.Models.Labels;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CylaLia.Gateway.Plugin.Hubs
{
    /// <summary>
    /// Fixes the hub name that clients use to "LabelHub", whatever the class is called.
    /// </summary>
    [HubName("LabelHub")]
    public class LabelHub : Hub
    {
        private static Logger logger = LogManager.GetLogger("AppEngine");
        /// <summary>
        /// SignalR creates a hub instance for each hub operation, so this counts constructions
        /// rather than connections; it is used only in log output.
        /// </summary>
        public static int counterInstances = 0;
        /// <summary>
        /// Incremented in OnConnected and decremented in OnDisconnected; only ever written to the
        /// log.
        /// </summary>
        public static int connectCounter = 0;


        /// <summary>
        /// Static, so it outlives the short-lived hub instances; each entry pairs a connection ID
        /// with the printers that connection registered.
        /// </summary>
        private static readonly List<ProxyClient<PrinterDefinition>> LabelHubClients = new List<ProxyClient<PrinterDefinition>>();

        public LabelHub()
        {
            counterInstances++;
            Console.WriteLine($"LabelHub {counterInstances}");
            logger.Info($"LabelHub {counterInstances}");
        }
        /// <summary>
        /// Flattens the printer lists of all clients into one new list. For example, clients with 2
        /// and 3 printers give 5 entries, in no fixed order because of the parallel loop. IDs
        /// registered by two clients appear twice.
        /// </summary>
        public async Task<List<PrinterDefinition>> GetDevices()
        {
            return await Task.Run(() =>
            {
                Console.WriteLine(@"Before GetDevices [{0}]", counterInstances);
                logger.Info(@"Before GetDevices [{0}]", counterInstances);
                var devices = new List<PrinterDefinition>();
                lock (LabelHubClients)
                {
                    // Parallel.ForEach returns only after every client is processed, so the
                    // registry lock is held for the whole gathering.
                    Parallel.ForEach(LabelHubClients.ToArray(), client =>
                    {
                        try
                        {
                            var printerDefinitions = client.Objects;
                            // The result list is a plain List, so AddRange calls from the parallel
                            // workers must be serialized here.
                            lock (devices)
                            {
                                devices.AddRange(printerDefinitions);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure for one client is logged and skipped; the other clients
                            // still contribute their printers.
                            logger.Error(e, "GetDevice for client terminated Unexpectly " + client.ConnectionId);
                        }

                    });
                }
                return devices;
            });


        }

        public int GetClientsCount()
        {
            logger.Info("Before GetClientsCount()");

            lock (LabelHubClients)
            {
                return LabelHubClients.ToList().Count;
            }
        }

        /// <summary>
        /// Replaces the calling connection's printer list instead of merging into it, so an empty
        /// list clears it. If the caller has no entry yet, the devices are only logged and never
        /// stored. A null list throws.
        /// </summary>
        public void RegisterDevices(List<PrinterDefinition> devices)
        {
            Console.WriteLine($"Before RegisterDevices [{counterInstances}]");
            logger.Info($"Before RegisterDevices [{counterInstances}]");

            lock (LabelHubClients)
            {
                // Matches the entry by the caller's own connection ID, so a client can only set
                // its own printers.
                var connection = LabelHubClients.ToArray().FirstOrDefault(printerHubClient => printerHubClient.ConnectionId == Context.ConnectionId);

                if (connection != null)
                {
                    connection.Objects.Clear();

                    devices.ForEach(device =>
                    {
                        connection.Objects.Add(device);
                    });
                }
            }

            var join = string.Join(",", devices.Select(k => k.ID));
            Console.WriteLine($"After RegisterDevices [{counterInstances}] {join}");
            logger.Info($"After RegisterDevices [{counterInstances}] {join}");
        }

        /// <summary>
        /// Sends the print call only to the first registered client whose printers include
        /// printerId. It returns true once the message is dispatched, which does not confirm that
        /// printing succeeded, and false when no client owns the ID.
        /// </summary>
        public bool Print(string printerId, List<string> report, List<string> runParameters)
        {
            Console.WriteLine("Before Print print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);
            logger.Info("Before Print print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);

            lock (LabelHubClients)
            {
                // If several clients registered the same printer ID, the one that appears earliest
                // in the list wins.
                var client = LabelHubClients.ToList().Where(c => c.Objects.Any(printer => printer.ID == printerId)).FirstOrDefault();
                if (client != null)
                {
                    Clients.Client(client.ConnectionId).print(printerId, report, runParameters);
                    Console.WriteLine("After Print print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);

                    logger.Info("After Print print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);

                    return true;
                }
                Console.WriteLine("After Print client==null False print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);

                logger.Info("After Print client==null print False print id={0}, report={1}, runParameters={2}", printerId, report?.Count, runParameters?.Count);

                return false;
            }
        }


        /// <summary>
        /// Uses the same owner lookup as Print, but forwards a list of files to the owning client's
        /// notifyOfFilesToPrint.
        /// </summary>
        public bool NotifyOfFilesToPrint(string printerId, List<string> files)
        {
            Console.WriteLine("Before NotifyOfFilesToPrint id={0}, files={1}", printerId, files?.Count);
            logger.Info("Before NotifyOfFilesToPrint id ={0}, files ={1}, runParameters ={2}", printerId, files?.Count);
            lock (LabelHubClients)
            {
                var client = LabelHubClients.ToList().Where(c => c.Objects.Any(printer => printer.ID == printerId)).FirstOrDefault();
                if (client != null)
                {
                    Clients.Client(client.ConnectionId).notifyOfFilesToPrint(printerId, files);
                    Console.WriteLine("After NotifyOfFilesToPrint id={0}, files={1}", printerId, files?.Count);
                    logger.Info("After NotifyOfFilesToPrint id ={0}, files ={1}, runParameters ={2}", printerId, files?.Count);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Same routing again, passing the host and file name to notifyToPrintPDF; nothing is
        /// logged.
        /// </summary>
        public bool NotifyToPrintPDF(string printerId, string host, string fileName)
        {
            lock (LabelHubClients)
            {
                var client = LabelHubClients.ToList().Where(c => c.Objects.Any(printer => printer.ID == printerId)).FirstOrDefault();
                if (client != null)
                {
                    Clients.Client(client.ConnectionId).notifyToPrintPDF(printerId, host, fileName);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Broadcasts to every connected client, with or without registered printers, so it needs
        /// neither the registry nor its lock.
        /// </summary>
        public void NotificatifyOfTemplateChanges(List<string> templateIds)
        {
            Console.WriteLine("Before NotificatifyOfTemplateChanges", templateIds?.Count);
            logger.Info("Before NotificatifyOfTemplateChanges", templateIds?.Count);
            Clients.All.notificatificationOfTemplateChanges(templateIds);
            Console.WriteLine("After NotificatifyOfTemplateChanges", templateIds?.Count);
            logger.Info("After NotificatifyOfTemplateChanges", templateIds?.Count);
        }

        /// <summary>
        /// Adds an entry with an empty printer list; the client cannot receive print requests until
        /// it calls RegisterDevices.
        /// </summary>
        public override Task OnConnected()
        {
            Console.WriteLine($"Before OnConnected: {counterInstances,15} connect couter:{connectCounter++,15}");
            logger.Info($"Before OnConnected: {counterInstances,15} connect couter:{connectCounter,15}");

            lock (LabelHubClients)
            {
                LabelHubClients.Add(new ProxyClient<PrinterDefinition>(Context.ConnectionId));
            }

            Console.WriteLine($"After OnConnected: {counterInstances,15} connect couter:{connectCounter,15}");
            logger.Info($"After OnConnected: {counterInstances,15} connect couter:{connectCounter,15}");
            // Runs after the lock block is left; GetClientsCount takes the lock itself.
            int count = GetClientsCount();
            Console.WriteLine($"Client count {count,15}");
            logger.Info($"Client count {count,15}");
            return base.OnConnected();
        }

        /// <summary>
        /// Removing the entry drops its printers from GetDevices and from routing at once; a
        /// connection with no entry is ignored.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            Console.WriteLine("Before OnDisconnected {0,15}, connect couter:{1,15}, {2}", counterInstances, connectCounter--, stopCalled);
            logger.Info("Before OnDisconnected {0,15}, connect couter:{1,15}, {2}", counterInstances, connectCounter, stopCalled);

            lock (LabelHubClients)
            {
                var client = LabelHubClients.FirstOrDefault(w => w.ConnectionId == Context.ConnectionId);

                if (client != null)
                {
                    LabelHubClients.Remove(client);
                }
            }

            Console.WriteLine("After OnDisconnected {0,15}, connect couter:{1,15}, {2} ", counterInstances, connectCounter, stopCalled);
            logger.Info("After OnDisconnected {0,15}, connect couter:{1,15}, {2} ", counterInstances, connectCounter, stopCalled);

            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Adds an entry only when none exists for this connection, for example after a disconnect
        /// removed it. An existing entry keeps its printers, but a re-added one starts empty and
        /// needs RegisterDevices again.
        /// </summary>
        public override Task OnReconnected()
        {
            Console.WriteLine($"Before OnReconnected {counterInstances}");
            logger.Info($"Before OnReconnected {counterInstances}");

            lock (LabelHubClients)
            {
                if (LabelHubClients.All(printerHubClient => printerHubClient.ConnectionId != Context.ConnectionId))
                {
                    LabelHubClients.Add(new ProxyClient<PrinterDefinition>(Context.ConnectionId));
                }
            }
            Console.WriteLine($"After OnReconnected {counterInstances}");
            logger.Info($"After OnReconnected {counterInstances}");

            return base.OnReconnected();
        }
    }
}
