(function(){
// Sortable tables: a click on a heading sorts by that column (numbers by data-v when present).
document.querySelectorAll('table').forEach(function(t){
  t.querySelectorAll('th').forEach(function(th,i){th.addEventListener('click',function(){
    var body=t.tBodies[0]||t,rows=[].slice.call(body.querySelectorAll('tr')).filter(function(r){return r.querySelector('td');});
    var asc=th.getAttribute('data-sort')!=='asc';th.setAttribute('data-sort',asc?'asc':'desc');
    function key(r){var c=r.children[i];if(!c)return '';var v=c.getAttribute('data-v');var s=v!==null?v:c.textContent.replace(/[^0-9.:+\-]/g,'');
      var p=s.split(':');var n=p.length>1?parseFloat(p[0])*60+parseFloat(p[1]):parseFloat(s);return isNaN(n)?c.textContent:n;}
    rows.sort(function(a,b){var x=key(a),y=key(b);return (x>y?1:x<y?-1:0)*(asc?1:-1);});
    rows.forEach(function(r){body.appendChild(r);});});});});
// A click on a car picks it in every table and chart.
document.addEventListener('click',function(e){var el=e.target.closest&&e.target.closest('[data-car]');if(!el)return;
  var n=el.getAttribute('data-car');document.querySelectorAll('[data-car="'+n+'"]').forEach(function(x){x.classList.toggle('pick');});});
// Lap charts: every timed lap of every car, lap against time.
var data=document.getElementById('lc-data');if(!data)return;var charts=JSON.parse(data.textContent);
var pal=['#6932ff','#d6336c','#1e6fd9','#2b8a3e','#e8590c','#0b7fa8','#c99a00','#7a4b00'];
document.querySelectorAll('div.lc[data-chart]').forEach(function(div){
  var c=charts[div.getAttribute('data-chart')];if(!c)return;var W=980,H=360,L=56,B=26,T=10,R=10;
  var laps=[];c.cars.forEach(function(car){car.l.forEach(function(l){if(!l[3]&&!l[4])laps.push(l[1]);});});
  if(!laps.length)c.cars.forEach(function(car){car.l.forEach(function(l){laps.push(l[1]);});});
  laps.sort(function(a,b){return a-b;});var y0=laps[0]-0.5,y1=laps[Math.floor(laps.length*0.9)]+1.5;
  var maxLap=1;c.cars.forEach(function(car){car.l.forEach(function(l){maxLap=Math.max(maxLap,l[0]);});});
  function X(l){return L+(l-1)/Math.max(1,maxLap-1)*(W-L-R);}function Y(v){return T+(Math.min(v,y1)-y0)/(y1-y0)*(H-T-B);}
  var s='<svg viewBox="0 0 '+W+' '+H+'"><line class="axl" x1="'+L+'" x2="'+(W-R)+'" y1="'+(H-B)+'" y2="'+(H-B)+'"/>';
  for(var k=0;k<=4;k++){var v=y0+(y1-y0)*k/4,m=Math.floor(v/60),sec=(v-m*60).toFixed(1);
    s+='<line class="grid" x1="'+L+'" x2="'+(W-R)+'" y1="'+Y(v)+'" y2="'+Y(v)+'"/><text class="ax" x="'+(L-4)+'" y="'+(Y(v)+3)+'" text-anchor="end">'+(m>0?m+':'+(sec<10?'0':'')+sec:sec)+'</text>';}
  c.cars.forEach(function(car,i){var col=car.t?pal[i%pal.length]:'#b9b4c8';
    var pts=car.l.filter(function(l){return !l[3];}).map(function(l){return X(l[0]).toFixed(1)+','+Y(l[1]).toFixed(1);}).join(' ');
    s+='<g data-car="'+car.n+'"><polyline fill="none" stroke="'+col+'" stroke-width="'+(car.t?2:1)+'" points="'+pts+'"><title>#'+car.n+' '+car.d+'</title></polyline></g>';});
  div.innerHTML=s+'</svg>';});
})();
