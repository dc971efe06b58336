<%@ Application Language="C#" Inherits="Alnotor.MobileSMARTS.API.App.WebApiApplication" %>
