<%@ Page Language="C#" AutoEventWireup="true" Inherits="XmlListener" %>
