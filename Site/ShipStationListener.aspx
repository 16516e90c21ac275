<%@ Page Language="C#" AutoEventWireup="true" Inherits="ShipStationListener" %>
