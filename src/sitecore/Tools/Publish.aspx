<%@ Page Language="C#" AutoEventWireup="true" Inherits="Uniform.Sitecore.Tools.Publish" %>
