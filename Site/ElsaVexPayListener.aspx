<%@ Page Language="C#" AutoEventWireup="true" Inherits="ElsaVexPayListener" %>
