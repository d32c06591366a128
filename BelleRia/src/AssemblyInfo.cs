// Logger reads log4net's "WyglLogger" from the host's configuration file.
[assembly: log4net.Config.XmlConfigurator]
