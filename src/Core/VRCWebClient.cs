/*
 * WebClient subclass that sets a timeout on each request the base class builds and adds a fixed
 * user-agent header.
 */
using System;
using System.Net;

namespace VRC.PackageManagement.Core;

public class VRCWebClient : WebClient
{
    private int _timeout;
    
    public int Timeout { get => _timeout; set => _timeout = value; }

    public VRCWebClient(int timeout = 60000)
    {
        _timeout = timeout;
        AddHeaders();
    }
    
    protected override WebRequest? GetWebRequest(Uri? address)
    {
        var request = base.GetWebRequest(address);
        // Read on every request, so a new Timeout value applies to later requests; the value is in
        // milliseconds.
        request!.Timeout = _timeout;
        return request;
    }

    private void AddHeaders()
    {
        Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
    }
}
