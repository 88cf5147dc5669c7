using Xunit;

namespace Xamarin.AndroidPlayer.Tests
{
	public class CLITests
	{
		[Fact]
		public void CommandLineQuotesAndEscapesEachArgument ()
		{
			Assert.Equal ("\"a b\" \"c\\*\" \"d\\\\e\"", CLI.ConstructCommandLine (new[] { "a b", "c*", "d\\e" }));
			Assert.Equal ("", CLI.ConstructCommandLine (new string[0]));
		}
	}
}
