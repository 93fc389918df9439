namespace MelbeFen.Licensing;

public sealed record CommercialRequestIntent(string Operation, string RequestId, string Body);
