<?php
// Sustituto de estado.php del servidor del conteo: registra equipos con su clave de instalación
// y les dice si su tienda tiene un conteo pendiente (ver comun.php).
require __DIR__ . '/comun.php';
header('Content-Type: application/json; charset=utf-8');
$pedido = json_decode(file_get_contents('php://input'), true) ?: [];

function responder($codigo, $cuerpo) {
    http_response_code($codigo);
    echo json_encode($cuerpo, JSON_UNESCAPED_UNICODE);
    exit;
}

$respuesta = [];
if (preg_match('/^Bearer\s+(\S+)$/', $_SERVER['HTTP_AUTHORIZATION'] ?? '', $m)) {
    if (!isset($tokens[$m[1]])) responder(401, ['mensaje' => 'El token de este equipo no es válido.']);
    $tienda = $tokens[$m[1]]['tienda'];
} else {
    $clave = $pedido['clave_instalacion'] ?? '';
    if (!isset($datos['claves'][$clave])) {
        responder(403, ['mensaje' => 'La clave de instalación no es válida.', 'motivo' => $clave === '' ? 'sin_clave' : 'clave_desconocida']);
    }
    $tienda = $datos['claves'][$clave];
    $token = bin2hex(random_bytes(16));
    $tokens[$token] = ['hostname' => $pedido['hostname'] ?? '', 'tienda' => $tienda];
    file_put_contents($archivoTokens, json_encode($tokens), LOCK_EX);
    $respuesta['registro'] = ['token' => $token, 'tienda' => $tienda, 'detalle' => 'equipo ' . ($pedido['hostname'] ?? '')];
}

$t = tiendaDe($tienda);
$respuesta += [
    'equipo' => ['pdv' => $tienda],
    'pantalla' => ['tipo' => $t['tipo']],
    'ventana' => ['abrir' => $t['abrir'], 'bloquear_cierre' => $t['bloquear_cierre']],
];
if (isset($datos['sondeo_seg'])) $respuesta['sondeo_seg'] = $datos['sondeo_seg'];
responder(200, $respuesta);
