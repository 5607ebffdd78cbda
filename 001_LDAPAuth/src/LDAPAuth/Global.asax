<%@ Application Codebehind="Global.asax.cs" Inherits="LDAPAuth.MvcApplication" Language="C#" %>
