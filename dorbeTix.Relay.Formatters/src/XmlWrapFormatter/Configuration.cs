using LANLADOR.Configuration.Abstractions;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter;

public sealed class Configuration : LANLADOR.Configuration.Abstractions.IConfiguration
{
	public string SchemaFile
	{
		get;
		set;
	}

	public Configuration()
	{
	}

	public Configuration(IFormatterOptions formatterOptions)
	{
		if (formatterOptions != null)
		{
			IDictionary<string, object> properties = formatterOptions.GetProperties();
			// SchemaFile is set only when the options hold a non-null "SchemaFile" entry;
			// otherwise it stays null and the formatter's constructor receives a null path.
			if (properties != null && properties.Count > 0 && properties.TryGetValue("SchemaFile", out var value) && value != null)
			{
				SchemaFile = value.ToString();
			}
		}
	}
}
