<%@ Page Language="C#" Inherits="HarePoint.BusinessCards.Layouts.CardTemplateHelp, HarePoint.BusinessCards" %>
<!DOCTYPE html>
<html>
<head><title>Card Templates</title></head>
<body>
<h1>Card Templates</h1>
<p>A card template is HTML with expressions in square brackets; see <a href="TemplateHelp.htm">editing of templates</a>.</p>
</body>
</html>
