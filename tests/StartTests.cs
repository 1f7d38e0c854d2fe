using Xunit;

public class StartTests
{
}
