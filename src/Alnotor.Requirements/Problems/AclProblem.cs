/*
 * Checks, and on request creates, an HTTP.sys URL reservation that lets the NetworkService account
 * listen on one port. The constructor builds both the http and https forms of the wildcard URL and
 * picks one by isHttps. Check and Fix share ProcessInternal and differ only in whether a missing
 * permission is reported or repaired. Exceptions raised while querying or repairing become error
 * messages in the returned CheckResult instead of propagating.
 */
using System;
using System.Collections.Generic;

using Alnotor.Common.SSL.SSLConfig;
using Alnotor.Infrastructure.CertManager.SSLConfig.Security;
using System.Security.Principal;
using System.Xml.Serialization;

namespace Alnotor.Requirements.Problems
{
    public class AclProblem : IProblem
    {
        int port;
        bool _isHttps;
        private string _formatedUrl = "";
        private string _formatedUrlHttp = "";
        private string _formatedUrlHttps = "";

        public AclProblem(int port, bool isHttps)
        {
            this.port = port;
            this._isHttps = isHttps;
            _formatedUrlHttp = string.Format("{0}://*:{1}/", "http", port);
            _formatedUrlHttps = string.Format("{0}://*:{1}/", "https", port);
            _formatedUrl = isHttps ? _formatedUrlHttps : _formatedUrlHttp;
        }

        public CheckResult Check(Dictionary<string, object> param)
        {
            return ProcessInternal(param, true);

        }

        public CheckResult Fix(Dictionary<string, object> param)
        {
            return ProcessInternal(param, false);


        }

        private CheckResult ProcessInternal(Dictionary<string, object> param, bool onlyCheck)
        {
            CheckResult result = new CheckResult();

            try
            {
                // HttpApi is disposed at the end of this block, and the query and any changes all
                // go through this one instance.
                using (var urlAcl = new HttpApi())
                {
                    var whoHaveAccess = urlAcl.QueryHttpNamespaceAcls();
                    bool hasAccess = false;
                    // If the URL has no reservation, or its descriptor is null, hasAccess stays
                    // false and the URL counts as lacking permission.
                    if (whoHaveAccess.ContainsKey(_formatedUrl))
                    {
                        //проверяем для http или https
                        var sd = whoHaveAccess[_formatedUrl];
                        if (sd != null)
                        {
                            // Access counts as granted if any DACL entry carries the
                            // NetworkService SID, whatever that entry's type or rights.
                            foreach (var ace in sd.DACL)
                            {
                                //по hex идентификатор S-1-5-20
                                if (ace.AccountSID.SID == "S-1-5-20")
                                {
                                    hasAccess = true;
                                    break;
                                }
                            }

                        }
                    }

                    if (!hasAccess)
                    {
                        if (onlyCheck)
                        {
                            result.ProcessMessage("Не создано правило для доступа к url:" + _formatedUrl + " для пользователя NetworkService", CheckResult.MessageType.Error);
                        }
                        else
                        {
                            // Fix mode first removes any reservation for this port under either
                            // scheme, ignoring failures. It then writes a new descriptor holding a
                            // single allow entry for NetworkService, which replaces whatever was
                            // there for both schemes.
                            try
                            {
                                //сначала проверяем не было ли url вида другого протокола(http вместо https или наоборот)
                                try
                                {
                                    urlAcl.RemoveHttpHamespaceAcl(_formatedUrlHttp);
                                }
                                catch { }

                                try
                                {
                                    urlAcl.RemoveHttpHamespaceAcl(_formatedUrlHttps);
                                }
                                catch { }

                                SecurityIdentity user = SecurityIdentity.SecurityIdentityFromWellKnownSid(WELL_KNOWN_SID_TYPE.WinNetworkServiceSid);
                                SecurityDescriptor securityDescriptor = new SecurityDescriptor();

                                securityDescriptor.DACL = new AccessControlList();
                                AccessControlEntry ace = new AccessControlEntry(user);
                                ace.AceType = AceType.ACCESS_ALLOWED_ACE_TYPE;
                                ace.Add(AceRights.GENERIC_EXECUTE);
                                ace.Add(AceRights.FILE_WRITE_DATA);
                                ace.Add(AceRights.FILE_READ_DATA);
                                ace.Add(AceRights.FILE_APPEND_DATA);

                                securityDescriptor.DACL.Add(ace);



                                urlAcl.SetHttpNamespaceAcl(_formatedUrl, securityDescriptor);
                            }

                            catch (Exception ex)
                            {
                                // A failed repair is reported as an error, but the method still
                                // returns normally.
                                result.ProcessMessage("Не удалось создать правило acl по причине:" + ex.Message, CheckResult.MessageType.Error);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                result.ProcessMessage(ex.Message, CheckResult.MessageType.Error);
            }
            return result;
        }



        public bool NeedFix()
        {
            // Always reports that this problem can be fixed.
            return true;
        }

    }
}
