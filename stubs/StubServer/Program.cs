// Stand-in for the remote hosts that the setup program names, for its tests on this machine: the
// config host (SetupInfo.GrayUrl and the account config), the campaign servers
// (PostClient.lantanexAPI, semAPI), the log warehouse (PostClient.WMAPI), the conversion APIs
// (PostClient.baiduAPI, QHApi), and the geo look-ups and download mirror of
// CalrefenDownloadDiagnostics (GeoIpUrls, CalrefenHost).
//
// It listens on 127.0.0.1 as an HTTP proxy, for http_proxy and https_proxy. A CONNECT is answered
// and the tunnel then spoken as TLS, with a certificate that it mints for the asked host, signed by
// a CA that it makes at start and writes to <data>/ca.pem. Plain-http requests come in absolute
// form. What it answers comes only from the files that the caller puts into the data folder:
//   GET   <data>/<host><path>[?<query>], or 404; a path that ends in "/" names "<path>index".
//   HEAD  that file's length, or 404; every answer carries a Server header.
//   POST  appended to <data>/posts.log, one JSON line each: host, path, the App-Key and App-Sign
//         headers, and the body, or for a multipart body its parts, gzip unpacked to their text;
//         answered with the file for that path if there is one, else a plain JSON acknowledgement.
//
// Usage: dotnet StubServer.dll <data folder>. The port it listens on is written to <data>/port.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

class Program
{
	static string dataDir;
	static RSA caKey = RSA.Create(2048);
	static X509Certificate2 ca;
	static readonly ConcurrentDictionary<string, X509Certificate2> hostCerts = new ConcurrentDictionary<string, X509Certificate2>();
	static readonly object logLock = new object();

	static async Task Main(string[] args)
	{
		dataDir = Path.GetFullPath(args[0]);
		var caRequest = new CertificateRequest("CN=StubServer CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
		caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
		caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
		ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(1));
		File.WriteAllText(Path.Combine(dataDir, "ca.pem"), ca.ExportCertificatePem() + "\n");

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		File.WriteAllText(Path.Combine(dataDir, "port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
		while (true)
		{
			TcpClient client = await listener.AcceptTcpClientAsync();
			_ = Task.Run(() => Serve(client));
		}
	}

	static async Task Serve(TcpClient client)
	{
		using (client)
		{
			try
			{
				Stream stream = client.GetStream();
				Request request = await ReadRequest(stream);
				string host;
				if (request.Method == "CONNECT")
				{
					host = request.Target.Split(':')[0];
					await WriteAscii(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
					var ssl = new SslStream(stream);
					await ssl.AuthenticateAsServerAsync(CertificateFor(host));
					stream = ssl;
					request = await ReadRequest(stream);
				}
				else
				{
					var uri = new Uri(request.Target);
					host = uri.Host;
					request.Target = uri.PathAndQuery;
				}
				await Answer(stream, host, request);
				stream.Dispose();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("StubServer: " + ex.Message);
			}
		}
	}

	static async Task Answer(Stream stream, string host, Request request)
	{
		string[] pathAndQuery = request.Target.Split('?', 2);
		string name = pathAndQuery[0].EndsWith("/") ? pathAndQuery[0] + "index" : pathAndQuery[0];
		string file = Path.Combine(dataDir, host + name + (pathAndQuery.Length > 1 ? "?" + pathAndQuery[1] : ""));
		byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : null;
		int status = body == null ? 404 : 200;
		if (request.Method == "POST")
		{
			Log(host, request);
			if (body == null)
			{
				body = Encoding.UTF8.GetBytes("{\"code\":200,\"message\":\"ok\"}");
				status = 200;
			}
		}
		body ??= Encoding.UTF8.GetBytes("Not Found");
		await WriteAscii(stream, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nServer: StubServer\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
		if (request.Method != "HEAD")
		{
			await stream.WriteAsync(body);
		}
		await stream.FlushAsync();
	}

	static void Log(string host, Request request)
	{
		var entry = new Dictionary<string, object>
		{
			["host"] = host,
			["path"] = request.Target,
			["appKey"] = request.Header("App-Key"),
			["appSign"] = request.Header("App-Sign"),
		};
		string contentType = request.Header("Content-Type") ?? "";
		if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
		{
			entry["parts"] = Parts(request.Body, contentType);
		}
		else
		{
			entry["body"] = Encoding.UTF8.GetString(request.Body);
		}
		lock (logLock)
		{
			File.AppendAllText(Path.Combine(dataDir, "posts.log"), JsonSerializer.Serialize(entry, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");
		}
	}

	/// <summary>
	/// Splits a multipart body at its boundary; a gzip part is unpacked to its UTF-8 text.
	/// </summary>
	static List<Dictionary<string, object>> Parts(byte[] body, string contentType)
	{
		string boundary = contentType.Substring(contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Split(';')[0].Trim('"', ' ');
		var parts = new List<Dictionary<string, object>>();
		foreach (string raw in Encoding.Latin1.GetString(body).Split("--" + boundary).Skip(1))
		{
			int headEnd = raw.IndexOf("\r\n\r\n");
			if (headEnd < 0)
			{
				continue;
			}
			string head = raw.Substring(0, headEnd);
			byte[] content = Encoding.Latin1.GetBytes(raw.Substring(headEnd + 4, raw.Length - headEnd - 6));
			bool gzip = content.Length > 2 && content[0] == 0x1f && content[1] == 0x8b;
			if (gzip)
			{
				using var unzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress);
				using var text = new MemoryStream();
				unzip.CopyTo(text);
				content = text.ToArray();
			}
			parts.Add(new Dictionary<string, object>
			{
				["head"] = head.Trim(),
				["gzip"] = gzip,
				["text"] = Encoding.UTF8.GetString(content),
			});
		}
		return parts;
	}

	static X509Certificate2 CertificateFor(string host)
	{
		return hostCerts.GetOrAdd(host, name =>
		{
			RSA key = RSA.Create(2048);
			var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var san = new SubjectAlternativeNameBuilder();
			san.AddDnsName(name);
			request.CertificateExtensions.Add(san.Build());
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
			request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
			request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
			byte[] serial = RandomNumberGenerator.GetBytes(16);
			serial[0] &= 0x7f;
			using X509Certificate2 cert = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), serial);
			return cert.CopyWithPrivateKey(key);
		});
	}

	class Request
	{
		public string Method;
		public string Target;
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = Array.Empty<byte>();

		public string Header(string name) => Headers.TryGetValue(name, out string value) ? value : null;
	}

	/// <summary>
	/// Reads the request line and headers, answers "Expect: 100-continue", then reads a body of
	/// Content-Length bytes or in chunks.
	/// </summary>
	static async Task<Request> ReadRequest(Stream stream)
	{
		string[] lines = (await ReadUntil(stream, "\r\n\r\n")).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
		string[] first = lines[0].Split(' ');
		var request = new Request { Method = first[0].ToUpperInvariant(), Target = first[1] };
		foreach (string line in lines.Skip(1))
		{
			int colon = line.IndexOf(':');
			request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
		}
		if (string.Equals(request.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
		{
			await WriteAscii(stream, "HTTP/1.1 100 Continue\r\n\r\n");
		}
		if (string.Equals(request.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
		{
			var body = new MemoryStream();
			int size;
			while ((size = Convert.ToInt32((await ReadUntil(stream, "\r\n")).Trim().Split(';')[0], 16)) > 0)
			{
				body.Write(await ReadExactly(stream, size));
				await ReadUntil(stream, "\r\n");
			}
			await ReadUntil(stream, "\r\n");
			request.Body = body.ToArray();
		}
		else if (request.Header("Content-Length") != null)
		{
			request.Body = await ReadExactly(stream, int.Parse(request.Header("Content-Length")));
		}
		return request;
	}

	static async Task<string> ReadUntil(Stream stream, string end)
	{
		var text = new StringBuilder();
		byte[] one = new byte[1];
		while (!text.ToString().EndsWith(end))
		{
			if (await stream.ReadAsync(one) == 0)
			{
				throw new EndOfStreamException("connection closed");
			}
			text.Append((char)one[0]);
		}
		return text.ToString(0, text.Length - end.Length);
	}

	static async Task<byte[]> ReadExactly(Stream stream, int count)
	{
		byte[] buffer = new byte[count];
		await stream.ReadExactlyAsync(buffer);
		return buffer;
	}

	static Task WriteAscii(Stream stream, string text)
	{
		return stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
	}
}
