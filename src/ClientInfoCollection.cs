/*
 * Holds clients in a public list that callers edit directly.
 */
using System.Collections.Generic;

public class ClientInfoCollection
{
    public readonly List<ClientInfo> List = new List<ClientInfo>();
}
