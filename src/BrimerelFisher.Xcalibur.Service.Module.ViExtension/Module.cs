/*
 * Registers the VI Extension provider, both clients and the two event subjects with Autofac, each
 * as a single shared instance.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Brimerel.Xcalibur.Common.Models.Detectors.Events;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // when IViExtensionProvider is required, a single instance of ViExtensionProvider is provided
            base.Load(builder);
            // One registration exposes the provider under both interfaces, so the instance Autofac
            // starts through IStartable is the same one the clients send and subscribe through.
            builder.RegisterType<ViExtensionProvider>().As<IViExtensionProvider>().As<IStartable>().SingleInstance();
            // Both clients register as IViExtListener; resolving a collection of that interface
            // yields both, while a single resolve gets the last one registered.
            builder.RegisterType<GatesHeadViExtClient>().As<IViExtListener>().As<IGhCardsInfo>().SingleInstance();
            builder.RegisterType<DetectorViExtClient>().As<IViExtListener>().As<IDetectorDataInfo>().SingleInstance();
            builder.RegisterType<SubjectWrapper<GhCardEventArgsBase>>().As<ISubjectWrapper<GhCardEventArgsBase>>().SingleInstance();
            builder.RegisterType<SubjectWrapper<DetectorDataEventArgsBase>>().As<ISubjectWrapper<DetectorDataEventArgsBase>>().SingleInstance();
        }
    }
}
