<%@ WebHandler Language="C#" Class="HarePoint.BusinessCards.Layouts.GetUserInfo" %>
