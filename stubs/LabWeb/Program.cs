// A stand-in for the laboratory web application, for machines that can't reach the real one: it
// logs a user in with a session cookie and draws a one-page PDF report for each request.
// Usage: LabWeb <prefix, e.g. http://127.0.0.1:8080/> <userName> <pass>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

class Program
{
    static void Main(string[] args)
    {
        string prefix = args[0];
        string basePath = new Uri(prefix).AbsolutePath;
        var sessions = new HashSet<string>();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Laboratory web application stand-in listening on " + prefix);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            using (HttpListenerResponse response = context.Response)
            {
                string path = request.Url.AbsolutePath.StartsWith(basePath) ? request.Url.AbsolutePath.Substring(basePath.Length) : "";
                if (request.HttpMethod == "POST" && path == "default.asp")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        body = reader.ReadToEnd();
                    }
                    var form = HttpUtility.ParseQueryString(body);
                    if (form["userName"] == args[1] && form["pass"] == args[2])
                    {
                        string session = Guid.NewGuid().ToString("N");
                        sessions.Add(session);
                        response.Headers.Add("Set-Cookie", $"ASPSESSIONID={session}; path=/");
                        Write(response, 200, "text/html", Encoding.UTF8.GetBytes("<html><body>Welcome</body></html>"));
                    }
                    else
                    {
                        Write(response, 401, "text/plain", Encoding.UTF8.GetBytes("Login failed"));
                    }
                }
                else if (request.HttpMethod == "GET" && path == "Laboratory/Reports/buletinAnalize_2010.asp")
                {
                    Cookie session = request.Cookies["ASPSESSIONID"];
                    if (session == null || !sessions.Contains(session.Value))
                    {
                        Write(response, 401, "text/plain", Encoding.UTF8.GetBytes("Not logged in"));
                    }
                    else if (!int.TryParse(request.QueryString["RequestID"], out int requestId))
                    {
                        Write(response, 400, "text/plain", Encoding.UTF8.GetBytes("RequestID must be a whole number"));
                    }
                    else
                    {
                        Write(response, 200, "application/pdf", Report(requestId));
                    }
                }
                else
                {
                    Write(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
        }
    }

    static void Write(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    // A one-page PDF that names the request, with the cross-reference table readers expect.
    static byte[] Report(int requestId)
    {
        string text = $"BT /F1 18 Tf 72 720 Td (Laboratory report for RequestID {requestId}) Tj ET";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets)
        {
            pdf.Append($"{offset:D10} 00000 n \n");
        }
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
