/*
 * Stores a desktop license activation, a bearer token plus key, protected on disk, and revalidates
 * it with a license server. The constructor unprotects and loads any saved activation.
 * RefreshAsync calls CheckAsync once the check time has passed. CheckAsync posts the hardware id,
 * verifies the returned key and saves it. Forget deletes the file and bumps a generation counter
 * so that checks still in flight discard their results.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

public sealed class ManagedDesktopLicense:IDisposable
{
    readonly string _path,_hwid;readonly HttpClient _http;
    /// <summary>
    /// CheckAsync captures _generation before its request and returns false if Forget changed it
    /// meanwhile.
    /// </summary>
    Activation? _activation;DateTimeOffset _nextCheck;int _generation;
    public bool Managed{get;private set;}
    public string Key=>_activation?.Key??"";
    /// <summary>
    /// Managed only reflects whether the file exists, so a corrupt file leaves Managed true with no
    /// activation, because the catch swallows the error.
    /// </summary>
    public ManagedDesktopLicense(string basePath,string hwid,HttpMessageHandler? handler=null){_hwid=hwid;_path=Path.Combine(basePath,"private","license","activation.dpapi");_http=new(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(6),MaxResponseContentBufferSize=8192};Managed=File.Exists(_path);if(!Managed)return;try{var raw=CloudCredentialProtection.Unprotect(Convert.FromBase64String(AtomicFile.ReadAllText(_path)));try{_activation=JsonConvert.DeserializeObject<Activation>(System.Text.Encoding.UTF8.GetString(raw));}finally{CryptographicOperations.ZeroMemory(raw);}}catch{}}
    void Save(Activation value){var raw=System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));try{AtomicFile.WriteAllText(_path,Convert.ToBase64String(CloudCredentialProtection.Protect(raw)));}finally{CryptographicOperations.ZeroMemory(raw);}Managed=true;_activation=value;}
    public async Task RefreshAsync(){if(_activation is null||DateTimeOffset.UtcNow<_nextCheck)return;await CheckAsync(_activation.Token);}
    /// <summary>
    /// The next check is set one minute ahead before the request, so failed checks are retried at
    /// most once a minute.
    /// </summary>
    public async Task<bool> CheckAsync(string token){if(!Regex.IsMatch(token,@"\ADX2\.[A-Za-z0-9_-]{22}\.[A-Za-z0-9_-]{43}\z"))return false;var generation=_generation;_nextCheck=DateTimeOffset.UtcNow.AddMinutes(1);try
    {
        using var req=new HttpRequestMessage(HttpMethod.Post,"https://license.example/api/desktop/license/check");req.Headers.Authorization=new("Bearer",token);req.Content=new StringContent(new JObject{["hwid"]=_hwid}.ToString(),System.Text.Encoding.UTF8,"application/json");
        using var res=await _http.SendAsync(req);var json=JObject.Parse(await res.Content.ReadAsStringAsync());if(generation!=_generation)return false;
        // Only these errors, for the stored token, clear the key. The token is kept, so later
        // refreshes still run.
        if(!res.IsSuccessStatusCode){if(token==_activation?.Token&&(string?)json["error"]is "activation_revoked" or "activation_invalid" or "subscription_inactive" or "desktop_binding_required"){_activation=new(token,"");Save(_activation);}return false;}
        // The key's first eight hex characters give the expiry, which must equal the integer
        // expires_at. For example, a key starting 0000FFFF needs 65535.
        var key=(string?)json["key"];if((string?)json["hwid"]!=_hwid||key is null||!LicenseService.CheckLicenseKey(_hwid,key).Item1||!uint.TryParse(key.AsSpan(0,8),System.Globalization.NumberStyles.HexNumber,null,out var expiry)||json["expires_at"]?.Type!=JTokenType.Integer
            ||(long)json["expires_at"]!=expiry||expiry==uint.MaxValue)return false;
        // After a success, the next check waits five minutes.
        Save(new Activation(token,key));_nextCheck=DateTimeOffset.UtcNow.AddMinutes(5);return true;
    }catch{return false;}}
    public void Forget(){if(File.Exists(_path))File.Delete(_path);_generation++;_activation=null;Managed=false;}
    public void Dispose()=>_http.Dispose();
    sealed record Activation(string Token,string Key);
}
