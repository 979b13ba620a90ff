// Search Filter Reset button: clears the filter text boxes, combos and date boxes of web part wpid
// (their IDs hold 'AESQ' + wpid) and, where refresh is 1, posts the page back.
function resetAESVfilter(wpid, refresh) {
  var fields = document.querySelectorAll("input[id*='AESQ" + wpid + "'], select[id*='AESQ" + wpid + "']");
  for (var i = 0; i < fields.length; i++) {
    if (fields[i].tagName == 'SELECT') fields[i].selectedIndex = 0;
    else fields[i].value = '';
  }
  if (refresh == 1) document.forms[0].submit();
}
