/*
 * Router access: Checked scripts, port listing, flash check and verified uploads. The remote
 * variant also exports a REST certificate.
 */
namespace ZalbeVia.Config.Services;

public interface IRouterConnection
{
    string Checked(string script); string[] Ports(); bool HasFlash(); void UploadVerified(string directory,string filename,byte[] content);
}

public interface IRemoteRouterConnection : IRouterConnection
{
    string ExportRestCertificate();
}
