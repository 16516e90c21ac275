<%@ Page Language="C#" AutoEventWireup="true" Inherits="ApiListener" %>
