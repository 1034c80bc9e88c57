/*
 * Builds a standalone HTML page, returned as a string, that draws a 72-hour astronomical forecast
 * on a canvas. Forecast JSON is escaped and placed inside a single-quoted JavaScript literal, then
 * parsed in the page. From it the page draws six colored rows (cloud, seeing, transparency, wind,
 * humidity, temperature) with one column per forecast point, plus a day/night bar from a computed
 * sun altitude, date labels and a hover tooltip. Times are moved into the requested zone by adding
 * a fixed millisecond offset and reading the UTC fields of the shifted date. If an exception is
 * thrown while the script runs, the page body is replaced with a short message.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using JALVOTRO.AstroPM.ViewModels;

namespace JALVOTRO.AstroPM.Views;

public partial class NewProjectPanel : UserControl
{
    /// <summary>
    /// Pure static builder: it reads no instance state and only returns markup. The JSON is
    /// expected to hold an "init" string laid out as YYYYMMDDHH and a "dataseries" array. Each
    /// entry has a timepoint in hours after init, plus cloudcover, seeing, transparency, wind10m
    /// (speed, direction), rh2m and temp2m. tzOffsetHours becomes milliseconds, so -5 gives
    /// -18000000. tzLabel is only displayed. The defaults therefore show UTC. Humidity arrives as a
    /// class and is mapped to (class + 4) * 5 percent, capped at 100, so class 10 shows 70%. The
    /// day/night bar assumes three hours per point. With an empty dataseries no cells are drawn,
    /// and the bar shows only the init instant.
    /// </summary>
    private static string BuildWeatherHtml(string weatherJson, double lat, double lon,
        double tzOffsetHours = 0, string tzLabel = "UTC")
    {
        // Backslashes are doubled first so the backslashes added for quotes are not doubled again.
        // Single quotes are escaped because the JSON sits inside a single-quoted JS literal, and a
        // raw line break there would end the literal early. For example, a JSON value it's becomes
        // it\'s in the script, which JS reads back as it's before JSON.parse. A JSON escape \n
        // becomes \\n, which JS turns back into \n for the parser. Line breaks between JSON tokens
        // carry no meaning, so removing them leaves the data unchanged.
        var escaped = weatherJson.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "").Replace("\r", "");
        // The label is embedded in another single-quoted JS literal, so only single quotes are
        // escaped here. The label is shown in the header text and in the tooltip HTML.
        var tzJsFixed = tzLabel.Replace("'", "\\'");
        // Inside this interpolated verbatim string, {{ and }} produce literal CSS/JS braces and ""
        // produces one double quote. Numbers use invariant culture because a comma decimal, as in
        // 48,5, would not be valid in the const declarations. draw and the mousemove handler each
        // declare the same margins, and both must change together or hovering will pick the wrong
        // cell. Twilight shades switch at sun altitudes of 0, -6, -12 and -18 degrees, while
        // sunrise and sunset marks use -0.833. resize() sizes the canvas to the window and
        // redraws, and the first call at the end of the script produces the initial drawing.
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8""/>
<style>
    * {{ margin: 0; padding: 0; box-sizing: border-box; }}
    body {{ background: #1A1A1A; font-family: Segoe UI, sans-serif; color: #DCDCDC; overflow: hidden; }}
    canvas {{ display: block; }}
    #tooltip {{
        position: absolute; display: none; pointer-events: none;
        background: #2A2A2A; border: 1px solid #3F3F46; border-radius: 4px;
        padding: 6px 10px; font-size: 11px; color: #DCDCDC;
        box-shadow: 0 2px 8px rgba(0,0,0,0.5); white-space: nowrap; z-index: 10;
    }}
</style>
</head>
<body>
<canvas id=""c""></canvas>
<div id=""tooltip""></div>
<script>
try {{
const DATA = JSON.parse('{escaped}');
const points = DATA.dataseries || [];
const LAT = {lat.ToString(CultureInfo.InvariantCulture)}, LON = {lon.ToString(CultureInfo.InvariantCulture)};
const TZ_OFFSET_MS = {tzOffsetHours.ToString(CultureInfo.InvariantCulture)} * 3600000;
const TZ_LABEL = '{tzJsFixed}';
const canvas = document.getElementById('c');
const ctx = canvas.getContext('2d');
const tooltip = document.getElementById('tooltip');

const ROWS = [
    {{ key: 'cloudcover', label: 'Cloud',  desc: v => ['Clear','Clear','Mostly Clear','Partly Cloudy','Partly Cloudy','Cloudy','Mostly Cloudy','Mostly Cloudy','Overcast','Overcast'][Math.min(v,9)] }},
    {{ key: 'seeing',     label: 'Seeing',  desc: v => ['','<0.5""','0.5-0.75""','0.75-1""','1-1.25""','1.25-1.5""','1.5-2""','2-2.5""','>2.5""'][Math.min(v,8)] || v }},
    {{ key: 'transparency', label: 'Transp', desc: v => ['','<0.3','0.3-0.4','0.4-0.5','0.5-0.6','0.6-0.7','0.7-0.85','0.85-1.0','>1.0'][Math.min(v,8)] || v }},
    {{ key: 'wind',       label: 'Wind',    desc: v => '' }},
    {{ key: 'rh2m',       label: 'Humid',   desc: v => v + '%' }},
    {{ key: 'temp2m',     label: 'Temp',    desc: v => v + '°C' }}
];

function cloudColor(v) {{
    const c = [
        '#1B5E20','#2E7D32','#4CAF50','#8BC34A','#CDDC39',
        '#FFC107','#FF9800','#F57C00','#E53935','#D32F2F'
    ];
    return c[Math.min(v, 9)];
}}
function seeingColor(v) {{
    const c = ['#1B5E20','#1B5E20','#2E7D32','#4CAF50','#8BC34A','#FFC107','#FF9800','#E53935','#D32F2F'];
    return c[Math.min(v, 8)] || '#666';
}}
function transpColor(v) {{
    const c = ['#1B5E20','#1B5E20','#2E7D32','#4CAF50','#8BC34A','#FFC107','#FF9800','#E53935','#D32F2F'];
    return c[Math.min(v, 8)] || '#666';
}}
function windColor(v) {{
    const c = ['#1B5E20','#1B5E20','#4CAF50','#8BC34A','#FFC107','#FF9800','#E53935','#D32F2F','#D32F2F'];
    return c[Math.min(v, 8)] || '#666';
}}
function humidColor(v) {{
    if (v <= 30) return '#4CAF50';
    if (v <= 50) return '#8BC34A';
    if (v <= 70) return '#FFC107';
    if (v <= 85) return '#FF9800';
    return '#E53935';
}}
function tempColor(v) {{
    if (v <= -10) return '#1565C0';
    if (v <= 0)   return '#42A5F5';
    if (v <= 10)  return '#4CAF50';
    if (v <= 20)  return '#8BC34A';
    if (v <= 30)  return '#FFC107';
    return '#E53935';
}}
function getColor(row, val) {{
    switch(row) {{
        case 0: return cloudColor(val);
        case 1: return seeingColor(val);
        case 2: return transpColor(val);
        case 3: return windColor(val);
        case 4: return humidColor(val);
        case 5: return tempColor(val);
    }}
    return '#444';
}}
function getValue(p, rowIdx) {{
    switch(rowIdx) {{
        case 0: return p.cloudcover;
        case 1: return p.seeing;
        case 2: return p.transparency;
        case 3: return p.wind10m ? p.wind10m.speed : 0;
        case 4: return Math.min(100, (p.rh2m + 4) * 5); // ASTRO class -4..16 to percent
        case 5: return p.temp2m;
    }}
    return 0;
}}

// Parse init time: ""YYYYMMDDHH""
const initStr = DATA.init || '';
const initYear = parseInt(initStr.substring(0,4));
const initMonth = parseInt(initStr.substring(4,6)) - 1;
const initDay = parseInt(initStr.substring(6,8));
const initHour = parseInt(initStr.substring(8,10));
const initDate = new Date(Date.UTC(initYear, initMonth, initDay, initHour));

// Sun altitude calculations for day/night bar
const RAD = Math.PI / 180, DEG = 180 / Math.PI;
function julianDay(date) {{
    const y = date.getUTCFullYear(), m = date.getUTCMonth() + 1, d = date.getUTCDate();
    const h = date.getUTCHours() + date.getUTCMinutes()/60;
    let jy = y, jm = m;
    if (m <= 2) {{ jy--; jm += 12; }}
    const A = Math.floor(jy / 100);
    const B = 2 - A + Math.floor(A / 4);
    return Math.floor(365.25 * (jy + 4716)) + Math.floor(30.6001 * (jm + 1)) + d + h/24 + B - 1524.5;
}}
function sunAltitude(date, lat, lon) {{
    const jd = julianDay(date);
    const n = jd - 2451545.0;
    const L = (280.460 + 0.9856474 * n) % 360;
    const g = (357.528 + 0.9856003 * n) % 360;
    const lambda = L + 1.915 * Math.sin(g * RAD) + 0.020 * Math.sin(2 * g * RAD);
    const decl = Math.asin(Math.sin(23.439 * RAD) * Math.sin(lambda * RAD));
    const gmst = (280.46061837 + 360.98564736629 * n) % 360;
    const lmst = (gmst + lon) % 360;
    const ra = Math.atan2(Math.cos(23.439 * RAD) * Math.sin(lambda * RAD), Math.cos(lambda * RAD)) * DEG;
    const ha = (lmst - (ra < 0 ? ra + 360 : ra)) * RAD;
    const alt = Math.asin(Math.sin(lat * RAD) * Math.sin(decl) + Math.cos(lat * RAD) * Math.cos(decl) * Math.cos(ha));
    return alt * DEG;
}}

function toLocal(utcMs) {{ return new Date(utcMs + TZ_OFFSET_MS); }}

function resize() {{
    canvas.width = window.innerWidth;
    canvas.height = window.innerHeight;
    draw();
}}
window.addEventListener('resize', resize);

function draw() {{
    const W = canvas.width, H = canvas.height;
    ctx.clearRect(0, 0, W, H);

    const marginL = 52, marginR = 10, marginT = 24, marginB = 46;
    const chartW = W - marginL - marginR;
    const chartH = H - marginT - marginB;
    const colW = chartW / points.length;
    const rowH = chartH / ROWS.length;

    // Title
    ctx.fillStyle = '#888';
    ctx.font = '11px Segoe UI';
    ctx.textAlign = 'left';
    ctx.fillText('72-Hour Astronomical Weather (7Timer)', marginL, 14);

    // Init time
    ctx.textAlign = 'right';
    const months = ['Jan','Feb','Mar','Apr','May','Jun','Jul','Aug','Sep','Oct','Nov','Dec'];
    const initLocal = toLocal(initDate.getTime());
    ctx.fillText('Updated: ' + months[initLocal.getUTCMonth()] + ' ' + initLocal.getUTCDate() + ' ' + initLocal.getUTCHours().toString().padStart(2,'0') + ':00 ' + TZ_LABEL, W - marginR, 14);

    // Draw cells
    for (let r = 0; r < ROWS.length; r++) {{
        const y = marginT + r * rowH;
        ctx.fillStyle = '#888';
        ctx.font = '10px Segoe UI';
        ctx.textAlign = 'right';
        ctx.fillText(ROWS[r].label, marginL - 6, y + rowH / 2 + 4);

        for (let c = 0; c < points.length; c++) {{
            const x = marginL + c * colW;
            const val = getValue(points[c], r);
            const color = getColor(r, val);
            ctx.fillStyle = color;
            ctx.fillRect(x + 0.5, y + 0.5, colW - 1, rowH - 1);

            if (r === 5) {{
                ctx.fillStyle = '#FFF';
                ctx.font = '8px Segoe UI';
                ctx.textAlign = 'center';
                ctx.fillText(val + '°', x + colW / 2, y + rowH / 2 + 3);
            }}
        }}
    }}

    // Day/Night bar
    const barY = marginT + chartH + 2;
    const barH = 16;
    const totalHours = points.length * 3;
    for (let px = 0; px < chartW; px++) {{
        const hourOffset = (px / chartW) * totalHours;
        const utcMs = initDate.getTime() + hourOffset * 3600000;
        const d = new Date(utcMs);
        const alt = sunAltitude(d, LAT, LON);
        const x = marginL + px;

        if (alt > 0) {{
            const brightness = Math.min(1, alt / 30);
            const r2 = Math.round(180 + 60 * brightness);
            const g2 = Math.round(140 + 40 * brightness);
            const b2 = Math.round(40 + 20 * brightness);
            ctx.fillStyle = 'rgb(' + r2 + ',' + g2 + ',' + b2 + ')';
        }} else if (alt > -6) {{
            ctx.fillStyle = '#2A4060';
        }} else if (alt > -12) {{
            ctx.fillStyle = '#121D35';
        }} else if (alt > -18) {{
            ctx.fillStyle = '#0C1220';
        }} else {{
            ctx.fillStyle = '#060810';
        }}
        ctx.fillRect(x, barY, 1, barH);
    }}

    ctx.strokeStyle = '#3F3F46';
    ctx.lineWidth = 1;
    ctx.strokeRect(marginL, barY, chartW, barH);

    // Sunrise/sunset labels
    let wasDay = null;
    for (let px = 0; px < chartW; px++) {{
        const hourOffset = (px / chartW) * totalHours;
        const utcMs = initDate.getTime() + hourOffset * 3600000;
        const d = new Date(utcMs);
        const alt = sunAltitude(d, LAT, LON);
        const isDay = alt > -0.833;
        if (wasDay !== null && isDay !== wasDay) {{
            const x = marginL + px;
            const localD = toLocal(utcMs);
            const hh = localD.getUTCHours().toString().padStart(2,'0');
            const mm = localD.getUTCMinutes().toString().padStart(2,'0');
            ctx.beginPath();
            ctx.moveTo(x, barY);
            ctx.lineTo(x, barY + barH);
            ctx.strokeStyle = '#AAA';
            ctx.lineWidth = 0.5;
            ctx.stroke();
            ctx.fillStyle = '#CCC';
            ctx.font = '8px Segoe UI';
            ctx.textAlign = 'center';
            ctx.fillText(hh + ':' + mm, x, barY + barH / 2 + 3);
        }}
        wasDay = isDay;
    }}

    // Day boundary lines + date labels
    let prevDay = -1;
    for (let c = 0; c < points.length; c++) {{
        const tp = points[c].timepoint;
        const colDateUtc = initDate.getTime() + tp * 3600000;
        const colDate = toLocal(colDateUtc);
        const dayNum = colDate.getUTCDate();
        const x = marginL + c * colW;
        if (dayNum !== prevDay && prevDay !== -1) {{
            ctx.beginPath();
            ctx.moveTo(x, marginT);
            ctx.lineTo(x, barY + barH);
            ctx.strokeStyle = '#555';
            ctx.lineWidth = 1;
            ctx.stroke();
        }}
        prevDay = dayNum;
    }}

    prevDay = -1;
    for (let c = 0; c < points.length; c++) {{
        const tp = points[c].timepoint;
        const colDate = toLocal(initDate.getTime() + tp * 3600000);
        const dayNum = colDate.getUTCDate();
        const x = marginL + c * colW;
        if (dayNum !== prevDay && prevDay !== -1) {{
            ctx.fillStyle = '#007ACC';
            ctx.font = '9px Segoe UI';
            ctx.textAlign = 'left';
            ctx.fillText(months[colDate.getUTCMonth()] + ' ' + dayNum, x + 2, H - 2);
        }}
        prevDay = dayNum;
    }}
    if (points.length > 0) {{
        const firstLocal = toLocal(initDate.getTime());
        ctx.fillStyle = '#007ACC';
        ctx.font = '9px Segoe UI';
        ctx.textAlign = 'left';
        ctx.fillText(months[firstLocal.getUTCMonth()] + ' ' + firstLocal.getUTCDate(), marginL + 2, H - 2);
    }}

    // Row separators
    for (let r = 1; r < ROWS.length; r++) {{
        const y = marginT + r * rowH;
        ctx.beginPath();
        ctx.moveTo(marginL, y);
        ctx.lineTo(marginL + chartW, y);
        ctx.strokeStyle = '#3F3F46';
        ctx.lineWidth = 0.5;
        ctx.stroke();
    }}

    ctx.strokeStyle = '#3F3F46';
    ctx.lineWidth = 1;
    ctx.strokeRect(marginL, marginT, chartW, chartH);
}}

// Tooltip
canvas.addEventListener('mousemove', function(e) {{
    const rect = canvas.getBoundingClientRect();
    const mx = e.clientX - rect.left, my = e.clientY - rect.top;
    const marginL = 52, marginR = 10, marginT = 24, marginB = 46;
    const chartW = canvas.width - marginL - marginR;
    const chartH = canvas.height - marginT - marginB;
    const colW = chartW / points.length;
    const rowH = chartH / ROWS.length;

    const col = Math.floor((mx - marginL) / colW);
    const row = Math.floor((my - marginT) / rowH);

    if (col < 0 || col >= points.length || row < 0 || row >= ROWS.length) {{
        tooltip.style.display = 'none';
        return;
    }}

    const p = points[col];
    const val = getValue(p, row);
    const tp = p.timepoint;
    const colDate = toLocal(initDate.getTime() + tp * 3600000);
    const hour = colDate.getUTCHours();
    const dayStr = months[colDate.getUTCMonth()] + ' ' + colDate.getUTCDate();

    let text = '<b>' + dayStr + ' ' + hour.toString().padStart(2,'0') + ':00 ' + TZ_LABEL + '</b><br>';
    if (row === 0) text += 'Cloud Cover: ' + val + '/9 (' + ROWS[0].desc(val) + ')';
    else if (row === 1) text += 'Seeing: ' + ROWS[1].desc(val) + ' arcsec';
    else if (row === 2) text += 'Transparency: ' + ROWS[2].desc(val) + ' mag/airmass';
    else if (row === 3) {{
        const dir = p.wind10m ? p.wind10m.direction : '?';
        text += 'Wind: ' + val + ' (' + dir + ')';
    }}
    else if (row === 4) text += 'Humidity: ' + val + '%';
    else if (row === 5) text += 'Temperature: ' + val + '°C';

    tooltip.innerHTML = text;
    tooltip.style.display = 'block';
    tooltip.style.left = Math.min(e.clientX + 12, window.innerWidth - 200) + 'px';
    tooltip.style.top = (e.clientY - 40) + 'px';
}});

canvas.addEventListener('mouseleave', function() {{
    tooltip.style.display = 'none';
}});

resize();
}} catch(e) {{
    document.body.innerHTML = '<div style=""color:#888;text-align:center;padding-top:40px;"">Unable to parse forecast data</div>';
}}
</script>
</body>
</html>";
    }
}
