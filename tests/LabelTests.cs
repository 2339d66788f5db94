/*
 * Tests LabelHub over real SignalR connections. Fake printer services register printer IDs and
 * record, as text lines, each call the hub makes to them. The tests check that GetDevices gathers
 * the printers of connected services and that print requests reach only the owning service. They
 * also check that template changes reach every service.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CylaLia.Gateway.Plugin.Interfaces.Models.Labels;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace CylaLia.Gateway.Plugin.Tests
{
    public class LabelTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own collection, shared
        /// by all the services it starts.
        /// </summary>
        private readonly BlockingCollection<string> _serviceCalls = new BlockingCollection<string>();

        // A label-printer service on LabelHub, recording what the hub asks of it.
        private async Task<(HubConnection, IHubProxy)> PrinterService(string name, params string[] printerIds)
        {
            var (connection, service) = await Host.Connect("LabelHub", proxy =>
            {
                // Each handler calls Single on the lists, so a call must carry exactly one report
                // and one parameter; otherwise no line is added and Host.Next fails after 10 s.
                proxy.On<string, List<string>, List<string>>("print", (id, report, parameters) => _serviceCalls.Add($"{name} print {id} {report.Single()} {parameters.Single()}"));
                proxy.On<string, List<string>>("notifyOfFilesToPrint", (id, files) => _serviceCalls.Add($"{name} files {id} {files.Single()}"));
                proxy.On<string, string, string>("notifyToPrintPDF", (id, host, file) => _serviceCalls.Add($"{name} pdf {id} {host} {file}"));
                proxy.On<List<string>>("notificatificationOfTemplateChanges", templates => _serviceCalls.Add($"{name} templates {templates.Single()}"));
            });
            // Registers this connection's printers, e.g. "l1-a" and "l1-b" for the service named
            // "first".
            await service.Invoke("RegisterDevices", printerIds.Select(id => new PrinterDefinition { ID = id }).ToList());
            return (connection, service);
        }

        /// <summary>
        /// Keeps only IDs starting with "l1-", because printers from other tests stay registered on
        /// the shared host; sorting makes the result independent of registration order.
        /// </summary>
        private static async Task<string[]> Printers(IHubProxy hub) =>
            (await hub.Invoke<List<PrinterDefinition>>("GetDevices")).Select(p => p.ID).Where(id => id.StartsWith("l1-")).OrderBy(id => id).ToArray();

        [Fact]
        public async Task L1_GetDevices_GathersThePrintersOfConnectedServices()
        {
            var (_, app) = await Host.Connect("LabelHub");
            // The count is read first because the shared host also counts other tests'
            // connections, so only the change is checked: +2 after two services join, then +1
            // after one stops.
            var count = await app.Invoke<int>("GetClientsCount");
            var (first, _) = await PrinterService("first", "l1-a", "l1-b");
            await PrinterService("second", "l1-c");

            Assert.Equal(new[] { "l1-a", "l1-b", "l1-c" }, await Printers(app));
            Assert.Equal(count + 2, await app.Invoke<int>("GetClientsCount"));

            // Stop is not awaited, yet the next assertions expect the stopped service's printers
            // and connection to be gone.
            first.Stop();
            Assert.Equal(new[] { "l1-c" }, await Printers(app));
            Assert.Equal(count + 1, await app.Invoke<int>("GetClientsCount"));
        }

        [Fact]
        public async Task L2_Print_ReachesTheOwningServiceOnly()
        {
            // Print and the other calls below are invoked through the owner's own connection.
            var (_, service) = await PrinterService("owner", "l2");
            await PrinterService("other", "l2-other");

            Assert.True(await service.Invoke<bool>("Print", "l2", new List<string> { "report" }, new List<string> { "copies=2" }));
            Assert.Equal("owner print l2 report copies=2", Host.Next(_serviceCalls));
            Assert.True(await service.Invoke<bool>("NotifyOfFilesToPrint", "l2", new List<string> { "a.lbl" }));
            Assert.Equal("owner files l2 a.lbl", Host.Next(_serviceCalls));
            Assert.True(await service.Invoke<bool>("NotifyToPrintPDF", "l2", "host", "a.pdf"));
            Assert.Equal("owner pdf l2 host a.pdf", Host.Next(_serviceCalls));
            // Each unknown printer ID returns false and reaches no service, which the final
            // Assert.Empty confirms.
            Assert.False(await service.Invoke<bool>("Print", "l2-unknown", new List<string> { "report" }, new List<string>()));
            Assert.False(await service.Invoke<bool>("NotifyOfFilesToPrint", "l2-unknown", new List<string>()));
            Assert.False(await service.Invoke<bool>("NotifyToPrintPDF", "l2-unknown", "host", "a.pdf"));

            await service.Invoke("NotificatifyOfTemplateChanges", new List<string> { "t1" });
            // The template change goes to both services in no fixed order, so the two lines are
            // sorted before comparing.
            Assert.Equal(new[] { "other templates t1", "owner templates t1" }, new[] { Host.Next(_serviceCalls), Host.Next(_serviceCalls) }.OrderBy(c => c));
            // Checks that no call beyond the expected ones was recorded.
            Assert.Empty(_serviceCalls);
        }
    }
}
