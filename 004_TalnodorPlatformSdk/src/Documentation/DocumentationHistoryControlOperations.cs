namespace Talnodor.Platform.Sdk.Documentation;
