/*
 * Registers the key provider and the licensed factory as Autofac singletons, with the factory
 * resolved as CriteriaFactory.
 */
using Autofac;

internal class LicensingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LicenseKeyProvider>().SingleInstance();
		builder.RegisterType<LicensedCriteriaFactory>().As<CriteriaFactory>().SingleInstance();
	}
}
