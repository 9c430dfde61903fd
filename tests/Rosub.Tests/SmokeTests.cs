namespace Rosub.Tests;
public class SmokeTests { [Xunit.Fact] public void Builds() { } }
