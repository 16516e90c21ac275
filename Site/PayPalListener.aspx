<%@ Page Language="C#" AutoEventWireup="true" Inherits="PayPalListener" %>
