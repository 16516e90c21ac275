<%@ Page Language="C#" AutoEventWireup="true" Inherits="Listener" %>
