// BẢN THAY THẾ Microsoft.Web.Administration (IIS là chương trình chủ, không có ở đây): chỉ những thành viên
// mà IisManager gọi, đọc/ghi site và binding trong một tệp kiểu applicationHost.config
// (<configuration><system.applicationHost><sites><site name state><application path><virtualDirectory path physicalPath/>
//  </application><bindings><binding protocol bindingInformation sslFlags certificateHash certificateStoreName/></bindings></site>).
// Tệp: biến môi trường IIS_APPHOST_CONFIG, mặc định %windir%\System32\inetsrv\config\applicationHost.config;
// không có tệp thì ném lỗi như máy không cài IIS.
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public enum ObjectState { Starting = 0, Started = 1, Stopping = 2, Stopped = 3, Unknown = 4 }

[Flags]
public enum SslFlags { None = 0, Sni = 1, CentralCertStore = 2 }

public sealed class ServerManager : IDisposable
{
    private readonly string _path;
    private readonly XDocument _doc;

    public ServerManager()
    {
        _path = Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG") is { Length: > 0 } p ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "config", "applicationHost.config");
        if (!File.Exists(_path)) throw new FileNotFoundException("Không có cấu hình IIS (applicationHost.config) — máy này chưa cài IIS.", _path);
        _doc = XDocument.Load(_path);
        var sites = _doc.Root?.Element("system.applicationHost")?.Element("sites") ?? throw new InvalidDataException("applicationHost.config thiếu <sites>.");
        Sites = new SiteCollection(sites.Elements("site").Select(e => new Site(e)).ToList());
    }

    public SiteCollection Sites { get; }

    public void CommitChanges() => _doc.Save(_path);

    public void Dispose() { }
}

public sealed class SiteCollection(List<Site> sites) : IEnumerable<Site>
{
    public int Count => sites.Count;
    public IEnumerator<Site> GetEnumerator() => sites.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Site
{
    private readonly XElement _e;
    internal Site(XElement e) { _e = e; }

    public string Name => (string?)_e.Attribute("name") ?? "";
    /// <summary>
    /// The state comes from a state attribute in the file and falls back to Started when that
    /// attribute is missing or unparsable, whereas IIS reports the live state of the running site.
    /// </summary>
    public ObjectState State => Enum.TryParse<ObjectState>((string?)_e.Attribute("state"), true, out var s) ? s : ObjectState.Started;
    public BindingCollection Bindings => new(_e.Element("bindings") ?? Them(_e, "bindings"));
    public ApplicationCollection Applications => new(_e);

    internal static XElement Them(XElement cha, string ten) { var x = new XElement(ten); cha.Add(x); return x; }
}

public sealed class ApplicationCollection(XElement site)
{
    public Application? this[string path] => site.Elements("application").Where(a => (string?)a.Attribute("path") == path).Select(a => new Application(a)).FirstOrDefault();
}

public sealed class Application(XElement app)
{
    public VirtualDirectoryCollection VirtualDirectories => new(app);
}

public sealed class VirtualDirectoryCollection(XElement app)
{
    public VirtualDirectory? this[string path] => app.Elements("virtualDirectory").Where(v => (string?)v.Attribute("path") == path).Select(v => new VirtualDirectory(v)).FirstOrDefault();
}

public sealed class VirtualDirectory(XElement v)
{
    public string PhysicalPath => (string?)v.Attribute("physicalPath") ?? "";
}

public sealed class BindingCollection(XElement bindings) : IEnumerable<Binding>
{
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
    {
        var e = new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation));
        bindings.Add(e);
        return new Binding(e) { CertificateHash = certificateHash, CertificateStoreName = certificateStoreName };
    }

    public IEnumerator<Binding> GetEnumerator() => bindings.Elements("binding").Select(e => new Binding(e)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Binding(XElement e)
{
    public string Protocol => (string?)e.Attribute("protocol") ?? "";
    public string BindingInformation => (string?)e.Attribute("bindingInformation") ?? "";

    /// <summary>Phần tên máy chủ của "IP:cổng:host".</summary>
    public string Host => BindingInformation.Split(':') is { Length: >= 3 } p ? string.Join(":", p.Skip(2)) : "";

    public byte[]? CertificateHash
    {
        get => (string?)e.Attribute("certificateHash") is { Length: > 0 } h
            ? Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray() : null;
        set => e.SetAttributeValue("certificateHash", value is null ? null : string.Concat(value.Select(b => b.ToString("X2"))));
    }

    public string CertificateStoreName
    {
        get => (string?)e.Attribute("certificateStoreName") ?? "";
        set => e.SetAttributeValue("certificateStoreName", value);
    }

    public SslFlags SslFlags
    {
        get => (SslFlags)(int.TryParse((string?)e.Attribute("sslFlags"), out var f) ? f : 0);
        set => e.SetAttributeValue("sslFlags", ((int)value).ToString());
    }

    /// <summary>
    /// An attribute absent from the element gives an empty string here, whereas the IIS
    /// configuration system returns the default value from its schema.
    /// </summary>
    public object GetAttributeValue(string attributeName) => attributeName switch
    {
        "sslFlags" => (int)SslFlags,
        _ => (object?)(string?)e.Attribute(attributeName) ?? "",
    };
}
