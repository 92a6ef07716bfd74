// Does the Xcalibur service's part: builds the container with the module and the host's services,
// then calls the module's clients.
using System;
using Autofac;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Microsoft.Extensions.Logging;

namespace ViExtension.Example
{
    public static class Program
    {
        public static void Main()
        {
            using (var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole()))
            {
                var builder = new ContainerBuilder();
                builder.RegisterInstance(loggerFactory).As<ILoggerFactory>().ExternallyOwned();
                builder.RegisterType<ConsoleAuditTrailManager>().As<IAuditTrailManager>().SingleInstance();
                builder.RegisterType<ObservableHandlerRegistry>().As<IObservableHandlerRegistry>().SingleInstance();
                builder.RegisterModule<Brimerel.Xcalibur.Service.Module.ViExtension.Module>();

                using (var container = builder.Build())
                {
                    var cards = container.Resolve<IGhCardsInfo>();
                    container.Resolve<IDetectorDataInfo>();

                    Console.WriteLine($"VI Extension client registered: {container.Resolve<IViExtensionProvider>().IsViExtensionClientRegistered}");
                    foreach (var card in cards.GetAllCardStatus())
                    {
                        Console.WriteLine($"Card {card.Key} ({card.Value.Location}): inserted {card.Value.IsCardInserted}, optimized {card.Value.IsOptimized}");
                    }
                }
            }
        }
    }
}
