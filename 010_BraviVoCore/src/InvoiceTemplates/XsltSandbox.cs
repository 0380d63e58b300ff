/*
 * Runs an XSLT stylesheet against an XML document under size, time and output limits and reports
 * the outcome as a TransformResult instead of throwing. Transform first rejects the stylesheet if
 * XsltSafety.Check returns any findings, then hands Run to a dedicated thread and waits at most
 * the timeout. Run compiles through a small shared cache guarded by Gate, streams output into a
 * size-limited writer and screens the produced HTML with XsltSafety.CheckOutput. Each failure path
 * maps to a fixed error code and a user-facing Turkish message.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// Html is the empty string on every failure, and ErrorCode is null only on success.
/// </summary>
public sealed record TransformResult(bool Ok, string Html, string? ErrorCode, string? ErrorMessage, TimeSpan Elapsed)
{
    public static TransformResult Fail(string code, string message, TimeSpan elapsed) =>
        new(Ok: false, Html: "", ErrorCode: code, ErrorMessage: message, Elapsed: elapsed);
}

/// <summary>
/// Dönüşümü güvenli sınırlar içinde yürüten tek geçit.
/// </summary>
public static class XsltSandbox
{
    /// <summary>
    /// These character limits are handed to XsltSafety.ReaderSettings when the stylesheet and the
    /// document are read.
    /// </summary>
    public const long MaxStylesheetChars = 4_000_000;
    public const long MaxDocumentChars = 20_000_000;
    public const int MaxOutputChars = 12_000_000;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private const int CacheSize = 12;
    private static readonly object Gate = new();
    /// <summary>
    /// Cache and CacheOrder hold the same keys and are only touched inside lock (Gate).
    /// </summary>
    private static readonly Dictionary<string, XslCompiledTransform> Cache = new();
    private static readonly Queue<string> CacheOrder = new();

    public static TransformResult Transform(string xslt, string xml, TimeSpan? timeout = null)
    {
        // Elapsed is measured from here, so every reported time includes the safety check and the
        // thread start-up.
        var started = DateTime.UtcNow;

        // Güvenlik denetimi zaman sınırının dışında yapılır.
        var findings = XsltSafety.Check(xslt);
        // Only the first finding is reported; any others are dropped.
        if (findings.Count > 0)
        {
            return TransformResult.Fail(findings[0].Code, findings[0].Message, Elapsed());
        }

        TransformResult? result = null;
        // Derin şablonlar için iş parçacığına varsayılandan büyük (16 MB) bir yığın verilir.
        var worker = new Thread(() => result = Run(xslt, xml, started), 16 * 1024 * 1024)
        {
            IsBackground = true,
            Name = "xslt-onizleme"
        };
        worker.Start();

        // On timeout the result is returned without waiting further, and the worker thread keeps
        // running.
        if (!worker.Join(timeout ?? DefaultTimeout))
        {
            return TransformResult.Fail("XSLT_TIMEOUT", "Dönüşüm süre sınırını aştı.", Elapsed());
        }

        // The fallback applies if the worker finished without assigning a result.
        return result ?? TransformResult.Fail("XSLT_FAILED", "Dönüşüm tamamlanamadı.", Elapsed());

        TimeSpan Elapsed() => DateTime.UtcNow - started;
    }

    private static TransformResult Run(string xslt, string xml, DateTime started)
    {
        TimeSpan Elapsed() => DateTime.UtcNow - started;

        XslCompiledTransform transform;
        try
        {
            transform = Compiled(xslt);
        }
        catch (Exception exception) when (exception is XsltException or XmlException)
        {
            return TransformResult.Fail("XSLT_COMPILE", "Şablon derlenemedi (XSLT_COMPILE). Şablonu kaydetmeden önce alanları denetleyin.", Elapsed());
        }

        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), XsltSafety.ReaderSettings(MaxDocumentChars));
            var output = new LimitedWriter(MaxOutputChars);
            // Disposing the XmlWriter flushes it, so output.ToString() below sees the complete
            // text.
            using (var writer = XmlWriter.Create(output, transform.OutputSettings))
            {
                transform.Transform(reader, null, writer, null);
            }

            var html = output.ToString();
            var outputFindings = XsltSafety.CheckOutput(html);
            return outputFindings.Count > 0
                ? TransformResult.Fail(outputFindings[0].Code, outputFindings[0].Message, Elapsed())
                : new TransformResult(true, html, null, null, Elapsed());
        }
        catch (OutputTooLargeException)
        {
            return TransformResult.Fail("XSLT_OUTPUT_TOO_LARGE", "Dönüşümün çıktısı boyut sınırını aştı.", Elapsed());
        }
        catch (XmlException)
        {
            // Çalışma ortamı ayrıntısı (satır numarası) kullanıcıya bildirilmez.
            return TransformResult.Fail("XML_INVALID", "Belge okunamadı: geçerli bir XML değil (XML_INVALID).", Elapsed());
        }
        catch (XsltException)
        {
            return TransformResult.Fail("XSLT_RUNTIME", "Dönüşüm sırasında hata oluştu (XSLT_RUNTIME).", Elapsed());
        }
    }

    private static XslCompiledTransform Compiled(string xslt)
    {
        // The key is the SHA-256 of the stylesheet's UTF-8 bytes, so identical text shares one
        // compiled transform.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xslt)));
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // Compiling happens outside the lock, so a slow stylesheet does not block lookups; two
        // threads may compile the same text at once.
        var compiled = new XslCompiledTransform();
        using (var reader = XmlReader.Create(new StringReader(xslt), XsltSafety.ReaderSettings(MaxStylesheetChars)))
        {
            compiled.Load(reader, new XsltSettings(enableDocumentFunction: false, enableScript: false), null);
        }

        lock (Gate)
        {
            // If another thread already added this key, its entry stays in the cache and this
            // caller still returns its own compiled copy.
            if (Cache.TryAdd(key, compiled))
            {
                CacheOrder.Enqueue(key);
                // Eviction is first-in first-out: cache hits do not reorder keys, so the 13th
                // distinct stylesheet removes the oldest one added.
                while (CacheOrder.Count > CacheSize)
                {
                    Cache.Remove(CacheOrder.Dequeue());
                }
            }
        }

        return compiled;
    }

    private sealed class OutputTooLargeException : Exception;

    /// <summary>Çıktıyı değil üreteci sınırlar: aşıma gelir gelmez dönüşüm durur.</summary>
    private sealed class LimitedWriter(int limit) : StringWriter
    {
        /// <summary>
        /// Checks before writing, so the buffer never exceeds the limit: with limit 12,000,000 and
        /// 11,999,999 chars stored, writing two more throws.
        /// </summary>
        private void Guard(int adding)
        {
            if (GetStringBuilder().Length + adding > limit)
            {
                throw new OutputTooLargeException();
            }
        }

        /// <summary>
        /// An XML declaration written through this writer names UTF-8 rather than StringWriter's
        /// default UTF-16.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            Guard(1);
            base.Write(value);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            Guard(count);
            base.Write(buffer, index, count);
        }

        public override void Write(string? value)
        {
            Guard(value?.Length ?? 0);
            base.Write(value);
        }

        public override void Write(ReadOnlySpan<char> buffer)
        {
            Guard(buffer.Length);
            base.Write(buffer);
        }
    }
}
