/*
 * Login returns a token string, which Bind then passes along with a software id, name and model.
 */
namespace ZalbeVia.Config.Services;

public interface ISubscriptionClient { Task<string> Login(string email,string password); Task Bind(string token,string softwareId,string name,string model); }
