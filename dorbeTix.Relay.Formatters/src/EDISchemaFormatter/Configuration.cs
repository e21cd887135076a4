using LANLADOR.Configuration.Abstractions;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter;

public sealed class Configuration : LANLADOR.Configuration.Abstractions.IConfiguration
{
	public string SchemaFile
	{
		get; set;
	}

	public Configuration()
	{

	}
	public Configuration(IFormatterOptions formatterOptions)
	{
		if (formatterOptions != null)
		{
			IDictionary<string, object> properties = formatterOptions.GetProperties();
			// If there is no non-null "SchemaFile" property, SchemaFile stays null.
			if (properties != null && properties.Count > 0 && properties.TryGetValue("SchemaFile", out var value) && value != null)
			{
					this.SchemaFile = value.ToString();
			}
		}
	}
}
