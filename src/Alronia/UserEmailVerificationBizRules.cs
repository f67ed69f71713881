using System;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Alronia
{
  /// <summary>
  /// Business rules for user email verification
  /// </summary>
  public class UserEmailVerificationBizRules : Alronia.BaseBizRules
  {
    /// <summary>
    /// Stores the verification info and returns the url parameters that identify it
    /// in the verification message.
    /// </summary>
    public string createUserEmailVerification(IApplication app, IRuleContext context, IBizObj verifyInfo)
    {
      app.appData.put("DA.Alronia.AddUserValidation", verifyInfo);

      // add url params to message for verification

      return string.Format("vid={0}", verifyInfo["id"].ToString().Replace("-", ""));
    }

    public IBizObj getUserEmailVerificationInfo(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
    {
      FlexiMap theParams = new FlexiMap();
      theParams.put("id", id);

      return app.appData.get("DA.Alronia.GetUserValidation", theParams) as IBizObj;
    }

    public void deleteUserEmailVerification(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
    {
      FlexiMap theParams = new FlexiMap();
      theParams.put("id", id);
      app.appData.put("DA.Alronia.DeleteUserValidation", theParams);
    }

  }
}
