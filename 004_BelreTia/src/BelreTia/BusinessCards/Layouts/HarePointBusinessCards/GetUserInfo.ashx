<%@ WebHandler Language="C#" Class="BelreTia.BusinessCards.Layouts.GetUserInfo" %>
