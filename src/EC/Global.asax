<%@ Application Codebehind="MvcApplication.cs" Inherits="EC.MvcApplication" Language="C#" %>
