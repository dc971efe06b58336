using Alnotor.Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace Alnotor.Infrastructure.CertManager
{
    /// <summary>
    /// SSL-сертификат порта HTTPS: привязка в http.sys (netsh http ... sslcert) к паре "0.0.0.0:порт" и appid,
    /// самоподписанный сертификат в хранилище LocalMachine\My.
    /// </summary>
    public static class CertMainModule
    {
        /// <summary>
        /// Показывает состояние привязки сертификата к порту и, если её нет, предлагает создать самоподписанный
        /// сертификат и привязать его. Возвращает true, если привязка есть в конце.
        /// </summary>
        public static bool ShowCertModule(Guid appId, int port, Window owner)
        {
            const string caption = "Сертификат HTTPS";
            if (HasBinding(port))
            {
                ShowMessage(owner, "К порту " + port + " уже привязан SSL-сертификат.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            if (ShowMessage(owner, "К порту " + port + " не привязан SSL-сертификат. Создать самоподписанный сертификат и привязать его?",
                    caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            try
            {
                CreateAndBind(appId, port);
                ShowMessage(owner, "Сертификат создан и привязан к порту " + port + ".", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Не удалось создать сертификат для порта " + port, ex);
                ShowMessage(owner, "Не удалось создать сертификат: " + ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>Есть ли привязка сертификата к 0.0.0.0:порт (netsh завершается с кодом 0 только если есть).</summary>
        public static bool HasBinding(int port)
        {
            string output;
            return FirewallHelper.RunNetsh("http show sslcert ipport=" + IpPort(port), out output) == 0;
        }

        /// <summary>
        /// Создаёт самоподписанный сертификат на имя компьютера, кладёт его в LocalMachine\My
        /// и привязывает к 0.0.0.0:порт с данным appid (прежняя привязка порта удаляется).
        /// </summary>
        public static X509Certificate2 CreateAndBind(Guid appId, int port)
        {
            X509Certificate2 cert = CreateSelfSigned(Environment.MachineName);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }

            string output;
            FirewallHelper.RunNetsh("http delete sslcert ipport=" + IpPort(port), out output);
            int code = FirewallHelper.RunNetsh(string.Format("http add sslcert ipport={0} certhash={1} appid={2}", IpPort(port), cert.Thumbprint, appId.ToString("B")), out output);
            if (code != 0)
                throw new InvalidOperationException("netsh http add sslcert: " + output.Trim());
            return cert;
        }

        private static X509Certificate2 CreateSelfSigned(string host)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    // Ключ должен сохраниться в хранилище машины, поэтому сертификат перечитывается из PFX.
                    return new X509Certificate2(cert.Export(X509ContentType.Pfx, ""), "",
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                }
            }
        }

        private static string IpPort(int port)
        {
            return "0.0.0.0:" + port;
        }

        private static MessageBoxResult ShowMessage(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return owner != null ? MessageBox.Show(owner, text, caption, buttons, image) : MessageBox.Show(text, caption, buttons, image);
        }
    }
}
