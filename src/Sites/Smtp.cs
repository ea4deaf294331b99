using System.Net;
using System.Net.Mail;

namespace Elvavex.Sites;


#pragma warning disable CA2211

/// <summary>
/// Konfigurace smtp klienta
/// </summary>
public class Smtp
{
    public string Host { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Port 25 is used when none is set.
    /// </summary>
    private int port = 25;

    /// <summary>
    /// Smtp port
    /// </summary>
    public int Port
    {
        get {
            return port;
        }
        set {
            port = value;
        }
    }

    /// <summary>
    /// ZabezpePro smtp
    /// </summary>
    public bool EnableSsl { get; set; }

    /// <summary>
    /// Emailové adresy přijemců, kterým se má poslat email
    /// </summary>
    public string[] To { get; set; }

    /// <summary>
    /// Odesílatel
    /// </summary>
    public string From { get; set; }

    /// <summary>
    /// Each call returns a new SmtpClient, which is IDisposable, so the caller owns it.
    /// </summary>
    public SmtpClient ToSmtpClient()
    {
        var smtp = new SmtpClient();

        smtp.Host = this.Host;
        smtp.Port = this.Port;
        smtp.EnableSsl = this.EnableSsl;
        // Credentials are set only when a user name is given. Otherwise the client's defaults
        // stay.
        if (!string.IsNullOrEmpty(this.UserName))
        {
            smtp.UseDefaultCredentials = false;
            smtp.Credentials = new NetworkCredential(this.UserName, this.Password);
        }

        return smtp;
    }



}
#pragma warning restore CA2211
