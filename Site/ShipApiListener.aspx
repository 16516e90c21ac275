<%@ Page Language="C#" AutoEventWireup="true" Inherits="ShipApiListener" %>
