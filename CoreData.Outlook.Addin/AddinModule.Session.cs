using System;
using System.Reflection;
using CoreData.Common.Authentication;
using CoreData.Common.SystemInformation;
using CoreData.Rest.Backend;

namespace CoreData.Outlook.Addin
{
  public partial class AddinModule
  {
    /// <summary>
    /// Checks the connection to CoreData and, when there is none, signs in with the stored settings.
    /// CoreData is left holding the verifier's current backend, so callers can send requests with
    /// it. Ok when connected; Waiting while a sign-in (e.g. in the browser) is still running.
    /// </summary>
    private BackendVerifyResultStatus CheckSession()
    {
      if (_backendVerifier.IsAuthAttemptInProgress)
      {
        Runtime.Log.Info("CheckSession(): an authentication attempt is in progress");
        return BackendVerifyResultStatus.Waiting;
      }

      var status = BackendVerifyResultStatus.Ok;
      try
      {
        if (!_backendVerifier.IsConnected())
        {
          // A null result means the verifier gave up after too many failed attempts in a row.
          var result = _backendVerifier.VerifySettings(_configuration, EAuthenticationAttemptSource.Gui);
          status = result?.Status ?? BackendVerifyResultStatus.NoConnection;
        }
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("CheckSession(): unable to verify the connection to CoreData", ex);
        status = BackendVerifyResultStatus.NoConnection;
      }

      CoreData = _backendVerifier.Connection?.Backend ?? CoreData;
      Runtime.Log.Info($"CheckSession(): {status}");
      return status;
    }

    /// <summary>
    /// The subject of an Outlook item of any kind (contact, appointment, ...), read late-bound; the
    /// type name when it has none.
    /// </summary>
    private static string GetObjectName(object item)
    {
      try
      {
        return Convert.ToString(item.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, item, null));
      }
      catch (Exception ex)
      {
        Runtime.Log.Debug("GetObjectName(): the item has no subject", ex);
        return item?.GetType().Name;
      }
    }
  }
}
