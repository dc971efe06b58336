using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователи базы (Alnotor.Warehouse.Authorization.xml).
    /// </summary>
    public class Authorization
    {
        public Authorization()
        {
            Users = new UserCollection();
        }

        public string Version { get; set; }

        public UserCollection Users { get; set; }
    }

    /// <summary>
    /// Пользователь: пароль хранится только в виде хэша (Encrypt), склады пользователя перечислены через запятую.
    /// </summary>
    public class User
    {
        public User()
        {
            Group = Alnotor.Security.RoleUserGroup.Operator;
            WarehouseIds = new List<string>();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public Alnotor.Security.RoleUserGroup Group { get; set; }

        public bool PasswordEncrypted { get; set; }

        public List<string> WarehouseIds { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string WarehouseIdsString
        {
            get { return string.Join(",", WarehouseIds); }
            set { WarehouseIds = new List<string>((value ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); }
        }

        public void Encrypt()
        {
            if (PasswordEncrypted || Password == null)
                return;
            Password = Hash(Password);
            PasswordEncrypted = true;
        }

        public bool CheckPassword(string password)
        {
            return PasswordEncrypted ? Password == Hash(password ?? "") : (Password ?? "") == (password ?? "");
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return System.Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    public class UserCollection : List<User>
    {
    }

    /// <summary>
    /// Справочник контейнеров (Alnotor.Warehouse.PalletsBook.xml).
    /// </summary>
    public class PalletsBook
    {
        public PalletsBook()
        {
            Pallets = new PalletCollection();
        }

        public PalletCollection Pallets { get; set; }
    }

    public class Pallet
    {
        public string Barcode { get; set; }
    }

    public class PalletCollection : List<Pallet>
    {
    }

    public class QuantityPolicy
    {
        public string ProductId { get; set; }

        public decimal Quantity { get; set; }
    }

    public class QuantityPolicyCollection : List<QuantityPolicy>
    {
    }
}
