// Clears the search inputs of one document rollup web part and, when refresh is 1, posts the page back.
function resetAEDRfilter(webPartId, refresh) {
  var prefix = "AEDR" + webPartId;
  var inputs = document.querySelectorAll("input[id*='" + prefix + "tbox'], select[id*='" + prefix + "combo']");
  for (var i = 0; i < inputs.length; i++) {
    if (inputs[i].tagName == "SELECT") inputs[i].selectedIndex = 0;
    else inputs[i].value = "";
  }
  if (refresh == 1) document.forms[0].submit();
}
