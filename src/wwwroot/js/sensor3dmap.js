/*
 * Sensor3DMap: the floor-map tab's MapLibre GL JS view (global `maplibregl`).
 *
 * window.Sensor3DMap = { init(containerId, mapData, sensor), resetView(containerId),
 *                        toggle3D(containerId, enabled), destroy(containerId) }
 *   mapData: SensorLocationMapModel in camelCase: mapImageUrl (data: URI or absolute URL),
 *            locationName, positionX, positionY (metres), buildingConfigJson (JSON string), hasMap.
 *   sensor:  SensorModel in camelCase: name, status (0 Normal, 1 HighTempWarning,
 *            2 LowTempWarning, 3 Offline; a name string is also accepted), statusText.
 *
 * Building config (mapData.buildingConfigJson), all lengths in metres, x/y measured from the
 * plan's top-left corner with y pointing down (the same frame as positionX/positionY):
 *   {
 *     "width": 40, "height": 25,                 // plan size; the floor-plan image spans it.
 *                                                // Absent: the extent of rooms/walls; with no
 *                                                // rooms/walls: 40 m wide, height from the image.
 *     "rooms": [ { "name": "Cold Room A", "x": 2, "y": 2, "w": 12, "h": 8,
 *                  "height": 3, "color": "#93c5fd" } ],      // height default 3, color default grey
 *     "walls": [ { "x1": 0, "y1": 0, "x2": 40, "y2": 0,
 *                  "thickness": 0.3, "height": 3 } ]         // thickness default 0.2, height 3
 *   }
 * An empty or invalid config shows the plan image and the marker only.
 * 3D on: rooms/walls extruded to their heights, camera pitched; 3D off: flat, top-down.
 */
(function () {
    const M = 1 / 111320;                 // degrees per metre near (0,0)
    const maps = {};                      // containerId -> { map, marker, camera, is3D }
    const STATUS = ['Normal', 'HighTempWarning', 'LowTempWarning', 'Offline'];
    const COLORS = { Normal: '#10b981', HighTempWarning: '#ef4444', LowTempWarning: '#3b82f6', Offline: '#94a3b8' };
    const PITCH_3D = 55;

    const ll = (x, y) => [x * M, -y * M];  // metres (y down) -> [lng, lat]

    function parseConfig(json) {
        try {
            const c = json ? JSON.parse(json) : null;
            return c && typeof c === 'object' ? c : {};
        } catch (e) {
            console.warn('[Sensor3DMap] invalid buildingConfigJson', e);
            return {};
        }
    }

    function loadImage(url) {
        return new Promise(resolve => {
            if (!url) return resolve(null);
            const img = new Image();
            img.crossOrigin = 'anonymous';
            img.onload = () => resolve(img);
            img.onerror = () => resolve(null);
            img.src = url;
        });
    }

    function features(cfg) {
        const out = [];
        for (const r of cfg.rooms || []) {
            const x = +r.x || 0, y = +r.y || 0, w = +r.w || 0, h = +r.h || 0;
            out.push({
                type: 'Feature',
                properties: { name: r.name || '', h: +r.height || 3, c: r.color || '#cbd5e1' },
                geometry: { type: 'Polygon', coordinates: [[ll(x, y), ll(x + w, y), ll(x + w, y + h), ll(x, y + h), ll(x, y)]] }
            });
        }
        for (const wl of cfg.walls || []) {
            const x1 = +wl.x1 || 0, y1 = +wl.y1 || 0, x2 = +wl.x2 || 0, y2 = +wl.y2 || 0;
            const len = Math.hypot(x2 - x1, y2 - y1) || 1, t = (+wl.thickness || 0.2) / 2;
            const nx = -(y2 - y1) / len * t, ny = (x2 - x1) / len * t;   // half-thickness normal
            out.push({
                type: 'Feature',
                properties: { name: 'wall', h: +wl.height || 3, c: '#475569' },
                geometry: { type: 'Polygon', coordinates: [[ll(x1 + nx, y1 + ny), ll(x2 + nx, y2 + ny), ll(x2 - nx, y2 - ny), ll(x1 - nx, y1 - ny), ll(x1 + nx, y1 + ny)]] }
            });
        }
        return out;
    }

    // Plan size in metres: config width/height, else the extent of rooms/walls, else 40 m wide
    // with the image's aspect ratio; always large enough to hold the sensor position.
    function planSize(cfg, img, px, py) {
        let w = +cfg.width || 0, h = +cfg.height || 0;
        if (!w || !h) {
            for (const r of cfg.rooms || []) { w = Math.max(w, (+r.x || 0) + (+r.w || 0)); h = Math.max(h, (+r.y || 0) + (+r.h || 0)); }
            for (const wl of cfg.walls || []) { w = Math.max(w, +wl.x1 || 0, +wl.x2 || 0); h = Math.max(h, +wl.y1 || 0, +wl.y2 || 0); }
        }
        if (!w) w = 40;
        if (!h) h = img ? w * img.naturalHeight / img.naturalWidth : 25;
        return { w: Math.max(w, px + 1), h: Math.max(h, py + 1) };
    }

    function markerElement(sensor) {
        const st = typeof sensor.status === 'number' ? STATUS[sensor.status] : (sensor.status || 'Normal');
        const color = COLORS[st] || COLORS.Normal;
        const el = document.createElement('div');
        el.className = 'sensor-3d-marker';
        el.style.cssText = 'display:flex;flex-direction:column;align-items:center;pointer-events:none;font:600 12px/1.2 system-ui,sans-serif';
        const label = document.createElement('div');
        label.style.cssText = 'background:#fff;border-radius:8px;padding:4px 8px;box-shadow:0 2px 6px rgba(0,0,0,.25);white-space:nowrap;color:#0f172a;border-left:4px solid ' + color;
        label.textContent = sensor.name || 'Sensor';
        const status = document.createElement('div');
        status.style.cssText = 'font-weight:500;font-size:11px;color:' + color;
        status.textContent = sensor.statusText || st;
        label.appendChild(status);
        const dot = document.createElement('div');
        dot.style.cssText = 'width:14px;height:14px;margin-top:4px;border-radius:50%;border:3px solid #fff;box-shadow:0 0 0 2px ' + color + ';background:' + color;
        el.append(label, dot);
        return el;
    }

    function camera(entry) {
        const c = entry.camera;
        return { center: c.center, zoom: entry.is3D ? c.zoom - 0.3 : c.zoom, bearing: c.bearing, pitch: entry.is3D ? PITCH_3D : 0 };
    }

    async function init(containerId, mapData, sensor) {
        const keep3D = maps[containerId] ? maps[containerId].is3D : true;   // 3D is the default
        destroy(containerId);
        const container = document.getElementById(containerId);
        if (!container || !mapData) return;
        const token = {};
        maps[containerId] = { token, is3D: keep3D };

        const cfg = parseConfig(mapData.buildingConfigJson);
        const px = +mapData.positionX || 0, py = +mapData.positionY || 0;
        const img = await loadImage(mapData.mapImageUrl);
        if (!maps[containerId] || maps[containerId].token !== token) return;  // destroyed meanwhile
        const size = planSize(cfg, img, px, py);

        const map = new maplibregl.Map({
            container,
            style: { version: 8, sources: {}, layers: [{ id: 'bg', type: 'background', paint: { 'background-color': '#f1f5f9' } }] },
            center: ll(size.w / 2, size.h / 2),
            zoom: 17,
            attributionControl: false,
            maxPitch: 70
        });
        const entry = Object.assign(maps[containerId], { map });
        const bounds = [ll(0, size.h), ll(size.w, 0)];
        const fit = map.cameraForBounds(bounds, { padding: 40 }) || { center: ll(size.w / 2, size.h / 2), zoom: 17 };
        entry.camera = { center: fit.center, zoom: fit.zoom, bearing: 0 };
        map.jumpTo(camera(entry));

        entry.marker = new maplibregl.Marker({ element: markerElement(sensor || {}), anchor: 'bottom' })
            .setLngLat(ll(px, py)).addTo(map);

        map.on('load', () => {
            if (img) {
                map.addSource('plan', { type: 'image', url: mapData.mapImageUrl, coordinates: [ll(0, 0), ll(size.w, 0), ll(size.w, size.h), ll(0, size.h)] });
                map.addLayer({ id: 'plan', type: 'raster', source: 'plan', paint: { 'raster-fade-duration': 0 } });
            } else {
                map.addSource('plan-area', { type: 'geojson', data: { type: 'Feature', properties: {}, geometry: { type: 'Polygon', coordinates: [[ll(0, 0), ll(size.w, 0), ll(size.w, size.h), ll(0, size.h), ll(0, 0)]] } } });
                map.addLayer({ id: 'plan-area', type: 'fill', source: 'plan-area', paint: { 'fill-color': '#ffffff', 'fill-outline-color': '#cbd5e1' } });
            }
            map.addSource('building', { type: 'geojson', data: { type: 'FeatureCollection', features: features(cfg) } });
            map.addLayer({
                id: 'building', type: 'fill-extrusion', source: 'building',
                paint: {
                    'fill-extrusion-color': ['get', 'c'],
                    'fill-extrusion-height': entry.is3D ? ['get', 'h'] : 0,
                    'fill-extrusion-opacity': 0.7
                }
            });
        });
    }

    function toggle3D(containerId, enabled) {
        const entry = maps[containerId];
        if (!entry || !entry.map) return;
        entry.is3D = !!enabled;
        if (entry.map.getLayer('building'))
            entry.map.setPaintProperty('building', 'fill-extrusion-height', entry.is3D ? ['get', 'h'] : 0);
        entry.map.easeTo(Object.assign(camera(entry), { duration: 800 }));
    }

    function resetView(containerId) {
        const entry = maps[containerId];
        if (entry && entry.map) entry.map.easeTo(Object.assign(camera(entry), { duration: 800 }));
    }

    function destroy(containerId) {
        const entry = maps[containerId];
        if (!entry) return;
        delete maps[containerId];
        if (entry.marker) entry.marker.remove();
        if (entry.map) entry.map.remove();
    }

    window.Sensor3DMap = { init, resetView, toggle3D, destroy };
})();
