/*
 * Defines plain data shapes for keys, envelopes, releases, assets and an install journal, plus an
 * HTTP transport that downloads the manifest and hash-named blobs relative to one checked base
 * URL. Open builds each request with redirects, proxy and caching off, and only lets a 200
 * response through. Manifest and Blob both stream their body through CopyLimited, which caps the
 * byte count; for blobs the count must also match exactly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace ClassicPatcher {
    public sealed class PublicKey {public string keyId,n,e;}
    public sealed class Envelope {
        public int schemaVersion;
        public string algorithm,keyId,payload,signature;
    }
    public sealed class Asset {public string path,sha256;public long size;}
    public sealed class Release {
        public int schemaVersion,minimumLauncherVersion;
        public string channel,issuedAt,expiresAt,publicHost,protocolVersion;
        public long releaseId;
        public string[] compatibleLauncherSha256;
        public Asset[] files;
    }
    public sealed class Operation {public string path,originalHash,newHash,backup,staged;}
    public sealed class Journal {public int schemaVersion; public string state; public bool previousInstalled; public Operation[] operations;}

    public sealed class HttpTransport : ITransport {
        private readonly Uri endpoint;
        public HttpTransport(string url) {
            endpoint=new Uri(url,UriKind.Absolute);
            // The path must end in a slash because new Uri(endpoint, relative) resolves against
            // the last slash: ".../classic/" plus "blobs/x" gives ".../classic/blobs/x", while a
            // base without the trailing slash would lose its last segment.
            if((endpoint.Scheme!="http"&&endpoint.Scheme!="https")||
                !endpoint.AbsolutePath.EndsWith("/flyff/patcher/classic/",StringComparison.Ordinal)||
                endpoint.Query.Length!=0||endpoint.Fragment.Length!=0||endpoint.UserInfo.Length!=0)
                throw new InvalidOperationException("Invalid Northwind update endpoint.");
            // This setting is process-wide, so it limits every ServicePointManager-based
            // connection to TLS 1.2, not only this transport's.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        }
        private HttpWebResponse Open(string relative) {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(endpoint,relative));
            // With redirects off, a 3xx reply is returned instead of being followed, and the
            // status check below then rejects it.
            request.AllowAutoRedirect=false;
            request.Proxy=null;
            request.Timeout=30000;
            request.ReadWriteTimeout=30000;
            request.UserAgent="CalriTecPatcher/"+Engine.LauncherVersion;
            request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            HttpWebResponse response=(HttpWebResponse)request.GetResponse();
            // Any status other than 200, including other 2xx codes, closes the response before
            // throwing.
            if(response.StatusCode!=HttpStatusCode.OK) {response.Close();throw new IOException("Update server did not return a file.");}
            return response;
        }
        public byte[] Manifest() {
            // The tick count makes each manifest URL unique, on top of the no-cache policy.
            using(var response=Open("current.json?check="+DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)))
            using(var stream=response.GetResponseStream())
            using(var memory=new MemoryStream()) {
                // The 16 MiB cap is not exact, so any shorter body is accepted.
                CopyLimited(stream,memory,16*1024*1024,null,false);
                return memory.ToArray();
            }
        }
        public void Blob(string hash,string destination,long length,Action<long> received) {
            // The hash is checked before it becomes part of the request path.
            if(!Engine.IsHash(hash)) throw new InvalidDataException("Invalid payload identity.");
            using(var response=Open("blobs/"+hash))
            {
                // ContentLength is -1 when the server omits it, so this check is skipped and
                // CopyLimited alone enforces the length.
                if(response.ContentLength>=0&&response.ContentLength!=length) throw new InvalidDataException("Payload length differs from signed release.");
                using(var stream=response.GetResponseStream())
                using(var file=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                    CopyLimited(stream,file,length,received,true);
                    file.Flush(true);
                }
            }
        }
        private static void CopyLimited(Stream source,Stream target,long limit,Action<long> received,bool exact) {
            var buffer=new byte[128*1024];
            long total=0;
            int count;
            while((count=source.Read(buffer,0,buffer.Length))!=0) {
                total+=count;
                // The limit is checked before writing, so with limit 100 and reads of 80 then 40,
                // only 80 bytes reach the target.
                if(total>limit) throw new InvalidDataException("Download exceeds signed size.");
                target.Write(buffer,0,count);
                if(received!=null) received(total);
            }
            // A stream that ends early stops the loop without error, so this check catches
            // truncated blobs.
            if(exact&&total!=limit) throw new EndOfStreamException("Update download was interrupted.");
        }
    }
}
