using Xunit;

namespace Xamarin.AndroidPlayer.Tests
{
	public class CLITests
	{
		[Fact]
		public void CommandLineQuotesAndEscapesEachArgument ()
		{
			// A wildcard reaches the program as it is, with no backslash before it.
			Assert.Equal ("\"a b\" \"c*?!\" \"d\\\\e\"", CLI.ConstructCommandLine (new[] { "a b", "c*?!", "d\\e" }));
			Assert.Equal ("", CLI.ConstructCommandLine (new string[0]));
			Assert.Equal ("a b c*?!", CLI.Run ("echo", new[] { "a b", "c*?!" }).StandardOutput);
		}
	}
}
