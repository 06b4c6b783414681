<%@ Page Language="C#" Inherits="GalvaTro.Nintex.Debug.PowerActivityDebugPing, GalvaTro.Nintex.PowerActivity" %>
