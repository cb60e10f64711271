<?php
// Sustituto de la página del panel del conteo (ver ../comun.php). Su script no usa el DOM:
// CXLanzador.iniciar avisa a la ventana del lanzador si conoce el token del equipo.
require __DIR__ . '/../comun.php';
$equipos = [];
foreach ($tokens as $token => $e) {
    $equipos[$token] = ['tienda' => $e['tienda'], 'bloquear_cierre' => tiendaDe($e['tienda'])['bloquear_cierre']];
}
?><!DOCTYPE html>
<html lang="es"><head><meta charset="utf-8"><title>Conteo Express</title></head>
<body>
<h1>Panel del conteo</h1>
<p>Página de prueba del servidor sustituto.</p>
<?php foreach ($datos['tiendas'] as $nombre => $t): ?>
<p><?= htmlspecialchars($nombre) ?>: <?= htmlspecialchars(tiendaDe($nombre)['tipo']) ?></p>
<?php endforeach; ?>
<script>
var CXLanzador = {
    equipos: <?= json_encode($equipos, JSON_UNESCAPED_UNICODE) ?>,
    iniciar: function (d) {
        var e = this.equipos[d.token];
        window.chrome.webview.postMessage(e
            ? { evento: "estado", tienda: e.tienda, bloquear_cierre: e.bloquear_cierre }
            : { evento: "token_invalido" });
    }
};
</script>
</body></html>
