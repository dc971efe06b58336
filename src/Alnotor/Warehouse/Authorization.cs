using Alnotor.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Data;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Пользователи и группы пользователей базы (Alnotor.Warehouse.Authorization.xml).
    /// Current - пользователи базы, открытой StorageManager.Open.
    /// </summary>
    public class Authorization
    {
        public Authorization()
        {
            Users = new UserCollection();
            Groups = new UserGroupCollection();
        }

        /// <summary>Пользователи открытой базы (null, пока база не открыта).</summary>
        public static Authorization Current { get; internal set; }

        public string Version { get; set; }

        public UserCollection Users { get; set; }

        public UserGroupCollection Groups { get; set; }

        /// <summary>Записывает пользователей и группы открытой базы в их файл.</summary>
        public static void Persist()
        {
            if (Current == null)
                throw new InvalidOperationException("База не открыта.");
            StorageManager.Save(Current, StorageConnector.AuthorizationFileName);
        }
    }

    /// <summary>
    /// Пользователь: пароль хранится только в виде MD5-хэша (Encrypt), склады пользователя перечислены через запятую.
    /// </summary>
    public class User : Expandable
    {
        public User()
        {
            Group = Alnotor.Security.RoleUserGroup.Operator;
            WarehouseIds = new List<string>();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public string Barcode { get; set; }

        public Alnotor.Security.RoleUserGroup Group { get; set; }

        public List<string> WarehouseIds { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string WarehouseIdsString
        {
            get { return string.Join(",", WarehouseIds); }
            set { WarehouseIds = new List<string>((value ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); }
        }

        public void Encrypt()
        {
            if (Password != null && !MD5.IsMD5String(Password))
                Password = MD5.ComputeMD5HashFromString(Password);
        }

        /// <summary>Переносит в пользователя все данные другого пользователя.</summary>
        public void UpdateEntity(User user)
        {
            Id = user.Id;
            Name = user.Name;
            Password = user.Password;
            Barcode = user.Barcode;
            Group = user.Group;
            WarehouseIds = new List<string>(user.WarehouseIds ?? new List<string>());
            Fields = new FieldValueCollection();
            if (user.Fields != null)
                Fields.AddRange(user.Fields);
        }

        public bool CheckPassword(string password)
        {
            return MD5.IsMD5String(Password) ? string.Equals(Password, MD5.ComputeMD5HashFromString(password ?? ""), System.StringComparison.OrdinalIgnoreCase) : (Password ?? "") == (password ?? "");
        }
    }

    public class UserCollection : List<User>
    {
        public User FindById(string id)
        {
            return this.FirstOrDefault(u => u.Id == id);
        }
    }

    /// <summary>
    /// Группа пользователей: роль, режим работы и обработчики начала и конца работы, её пользователи.
    /// </summary>
    public class UserGroup
    {
        public UserGroup()
        {
            Users = new UserCollection();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>Пакетный режим работы пользователей группы.</summary>
        public bool BatchMode { get; set; }

        public string OnFinishHandlerName { get; set; }

        public string OnStartHandlerName { get; set; }

        public Alnotor.Security.RoleUserGroup Role { get; set; }

        /// <summary>Инвентаризация ведётся на сервере.</summary>
        public bool ServerSideInventory { get; set; }

        public UserCollection Users { get; set; }
    }

    public class UserGroupCollection : List<UserGroup>
    {
        public UserGroup FindById(string id)
        {
            return this.FirstOrDefault(g => g.Id == id);
        }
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
